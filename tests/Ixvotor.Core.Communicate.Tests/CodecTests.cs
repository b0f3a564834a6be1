/*
 * Checks the link codecs and parsers without any socket. The two CRC helpers must agree on one
 * check string, ReadSeqNo must leave the buffer pool balanced, and each frame encoder's output,
 * fed through DotNetty EmbeddedChannels, must be read back by the slim decoder. It also covers the
 * current-monitoring row parser and the TFTP request layouts. The tests share nothing but the
 * constant payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Embedded;
using Ixvotor.Core.Common;
using Ixvotor.Core.Communicate.Helper;
using Ixvotor.Core.Communicate.Tcp;
using Ixvotor.Core.Communicate.Tftp;
using Ixvotor.Core.Communicate.Udp;
using Xunit;

namespace Ixvotor.Core.Communicate.Tests
{
    public class CodecTests
    {
        /// <summary>
        /// Serves both as the encoders' input and, together with its CRC, as the source of the
        /// expected wire bytes, so changing it moves every expected frame.
        /// </summary>
        private static readonly byte[] Payload = { 0x0E, 0x0B, 0x01, 0x02 };

        [Fact]
        public void TcpAndUdpCrcGiveTheCheckValue()
        {
            var check = Encoding.ASCII.GetBytes("123456789");
            // The buffer-based helper returns the CRC as a number, while UdpCoder.CalcCRC returns
            // it as two big-endian bytes; both must give the same value for the same input.
            Assert.Equal(0x2189, CRCHelper.CRC16_CCITT_V1(Unpooled.WrappedBuffer(check)));
            Assert.Equal(new byte[] { 0x21, 0x89 }, UdpCoder.CalcCRC(check));

            // A leading 0xFF is consumed before the CRC is taken, which proves the helper reads
            // only from the reader index; had it read the whole array, the 0xFF would change the
            // result.
            var afterHeader = Unpooled.WrappedBuffer(new byte[] { 0xFF }.Concat(check).ToArray());
            afterHeader.ReadByte();
            Assert.Equal(0x2189, CRCHelper.CRC16_CCITT_V1(afterHeader));
        }

        [Fact]
        public void ReadingTheSequenceNumberLeavesNoPooledBuffer()
        {
            // One heap arena and no thread caches, so a released buffer goes straight back to the
            // arena and the active-allocation count below can read zero.
            var pool = new PooledByteBufferAllocator(false, 1, 0, 8192, 11, 0, 0, 0);
            var frame = pool.Buffer(4).WriteInt(7);
            Assert.Equal(7u, frame.ReadSeqNo());
            frame.Release();
            // Zero active allocations means ReadSeqNo left no pooled buffer behind; a retained
            // slice or copy would keep the count at one or more.
            Assert.Equal(0, pool.Metric.HeapArenas()[0].NumActiveAllocations);
        }

        public static IEnumerable<object[]> Encoders()
        {
            // All three encoders get a 2-byte length field and sequence number 7, so each must
            // produce the same frame for the test below.
            yield return new object[] { new IxvotorSlimEncoder(2, 6) { SeqNo = 7 } };
            yield return new object[] { new IxvotorEncoder(2) { SeqNo = 7 } };
            yield return new object[] { new IxvotorMergedEncoder(2, 6) { SeqNo = 7 } };
        }

        [Theory]
        [MemberData(nameof(Encoders))]
        public void EncodedFrameIsReadBackBySlimDecoder(IChannelHandler encoder)
        {
            var output = new EmbeddedChannel(encoder);
            output.WriteOutbound(Unpooled.WrappedBuffer(Payload));
            var wire = new List<byte>();
            IByteBuffer part;
            // An encoder may emit one frame as several buffers, so they are joined in order into
            // one byte list.
            while ((part = output.ReadOutbound<IByteBuffer>()) != null)
            {
                wire.AddRange(Drain(part));
            }

            var crc = UdpCoder.CalcCRC(Payload);
            // The expected frame is a 2-byte length of 6 (the 4 payload bytes plus the 2 CRC
            // bytes, not the 4-byte sequence number), then sequence 7 as a big-endian int, then
            // the payload and its CRC: 12 bytes in all.
            var body = new byte[] { 0, 0, 0, 7 }.Concat(Payload).Concat(crc).ToArray();
            Assert.Equal(new byte[] { 0, 6 }.Concat(body), wire);

            var input = new EmbeddedChannel(new IxvotorSlimDecoder(0xFFFF, 0, 0x2, 0x04, 0x02));
            // Five bytes hold the length field but not the whole frame, so the decoder must keep
            // them and emit nothing until the rest arrives.
            input.WriteInbound(Unpooled.WrappedBuffer(wire.Take(5).ToArray()));
            Assert.Null(input.ReadInbound<IByteBuffer>());
            input.WriteInbound(Unpooled.WrappedBuffer(wire.Skip(5).ToArray()));
            // The decoder strips the 2-byte length field and passes on the sequence number, the
            // payload and the CRC.
            Assert.Equal(body, Drain(input.ReadInbound<IByteBuffer>()));
        }

        /// <summary>
        /// Copies out the readable bytes and then releases the buffer, because the test owns every
        /// buffer it reads out of a channel.
        /// </summary>
        private static byte[] Drain(IByteBuffer buffer)
        {
            var bytes = new byte[buffer.ReadableBytes];
            buffer.ReadBytes(bytes);
            buffer.Release();
            return bytes;
        }

        [Fact]
        public void CurrentMonitoringFramesAreParsed()
        {
            var parser = new CurrrentRowDataParser();

            // A plain reply is type 0, then a length of 4 covering the 2-byte sequence number 5
            // and the two data bytes, with no readings, so the readings line of ToString ends
            // empty.
            var plain = parser.Parse(new byte[] { 0, 0, 0, 4, 0, 5, 0xAA, 0xBB });
            Assert.Equal(0, plain.ReplyType);
            Assert.Equal(5, plain.OrgSeqNumber);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, plain.OrgData);
            Assert.EndsWith("DpsChannelCurAdc=" + Environment.NewLine, plain.ToString());

            // A report reply wraps the same reply under type 1. A 70-byte block follows with
            // sequence 9, two more words, alarm code 3, twelve range bytes and 24 words.
            var block = new List<byte> { 0, 1, 0, 4, 0, 5, 0xAA, 0xBB, 0, 70, 0, 9, 0, 1, 0, 2, 0, 3 };
            block.AddRange(Enumerable.Range(1, 12).Select(i => (byte)i));
            // The words run from 0x1000 to 0x1017. The first twelve are expected as voltage
            // readings and the last twelve as current, so DpsChannelCurAdc[11] is the 24th word,
            // 0x1017.
            block.AddRange(Enumerable.Range(0, 24).SelectMany(i => new byte[] { 0x10, (byte)i }));
            var report = parser.Parse(block.ToArray());
            Assert.Equal(1, report.ReplyType);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, report.OrgData);
            Assert.Equal(9, report.CurrentSeqNumber);
            Assert.Equal(3, report.DpsOverCurAlarmCode);
            Assert.Equal(12, report.DpsRanges[11]);
            Assert.Equal(0x1000, report.DpsChannelVoltageAdc[0]);
            Assert.Equal(0x1017, report.DpsChannelCurAdc[11]);

            // A frame of type 1 whose length says 0x10 but which carries only two more bytes must
            // fail rather than read past its end.
            Assert.ThrowsAny<Exception>(() => parser.Parse(new byte[] { 0, 1, 0, 0x10, 0, 1 }));
        }

        [Fact]
        public void RequestPacketsFollowRfc1350AndRfc2347()
        {
            var read = new TftpReadRequestPacket("a.bin", TftpTransferMode.octet, new Dictionary<string, string> { { "tsize", "0" } });
            // C# has no octal escapes, so "tsize\00\0" is tsize, NUL, the digit 0, NUL. After
            // opcode 1 come the file name, the mode, and each option name and value, each ended by
            // a zero byte.
            Assert.Equal(new byte[] { 0, 1 }.Concat(Encoding.ASCII.GetBytes("a.bin\0octet\0tsize\00\0")), read.GetBytes());
            var write = new TftpWriteRequestPacket { FileName = "b" };
            // A write request with only its file name set is expected to default to octet mode.
            Assert.Equal(new byte[] { 0, 2 }.Concat(Encoding.ASCII.GetBytes("b\0octet\0")), write.GetBytes());
        }
    }
}
