/*
 * UDPPack holds one decoded datagram: its sequence number, header, content and CRC.
 * DatagramPacketHandler runs on the DotNetty channel: ChannelRead decodes each datagram and queues
 * it, and Receive, on the caller's thread, blocks until a pack with a high enough sequence number
 * arrives or the timeout runs out. The blocking queue is the only state shared by the two threads.
 * Channel shutdown is reported by calling the callback with false.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using DotNetty.Buffers;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate.Udp
{
    public class UDPPack
    {
        public uint SeqNo { get; set; }
        public byte[] Header { get; set; }
        public byte[] Content { get; set; }
        public byte[] Crc { get; set; }
    }

    internal class DatagramPacketHandler : ChannelHandlerAdapter
    {
        /// <summary>
        /// The byte order applies only to the sequence number; the length field is always read as
        /// little-endian.
        /// </summary>
        private readonly ByteOrder byteOrder;
        private readonly Action<bool> activeCallback;
        private readonly BlockingCollection<UDPPack> queue = new BlockingCollection<UDPPack>();

        public DatagramPacketHandler(Action<bool> activeCallback, ByteOrder byteOrder = ByteOrder.LittleEndian)
        {
            this.activeCallback = activeCallback;
            this.byteOrder = byteOrder;
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            base.ChannelInactive(context);
            activeCallback(false);
        }

        public override void ChannelRead(IChannelHandlerContext context, object message)
        {
            if (!(message is DatagramPacket packet))
            {
                return;
            }

            var buf = packet.Content;
            try
            {
                // The length is first read without consuming it, so that a truncated datagram can
                // be dropped before any fields are read from the buffer.
                var payloadLength = UdpCoder.GetLength(buf, UdpCoder.LENGTH_FIELD_OFFSET, ByteOrder.LittleEndian);
                if (buf.ReadableBytes < payloadLength + 4)
                {
                    return;
                }

                payloadLength = UdpCoder.ReadLength(buf, ByteOrder.LittleEndian);
                var pack = new UDPPack()
                {
                    SeqNo = UdpCoder.ReadSeqNo(buf, byteOrder, UdpCoder.SEQUENCE_FIELD_LENGTH),
                    Header = UdpCoder.ReadBytes(buf, UdpCoder.HEADER_FIELD_LENGTH),
                    Content = UdpCoder.ReadBytes(buf, payloadLength - UdpCoder.HEADER_FIELD_LENGTH - UdpCoder.CRC_FIELD_LENGTH),
                    Crc = UdpCoder.ReadBytes(buf, UdpCoder.CRC_FIELD_LENGTH),
                };
                queue.TryAdd(pack);
            }
            finally
            {
                // Release the received buffer
                packet.Release();
            }
        }

        public UDPPack Receive(uint expectSeqNo, TimeSpan timeout)
        {
            long start = Stopwatch.GetTimestamp();
            // Converts the timeout to Stopwatch ticks; for example, 1000 ms at a frequency of
            // 10,000,000 gives 10,000,000 ticks.
            var timeoutTicks = (ulong)(timeout.TotalMilliseconds * 1000 * Stopwatch.Frequency / 1000000);
            do
            {
                // TryTake with the time that is left
                var left = timeout - Stopwatch.GetElapsedTime(start);
                if (left > TimeSpan.Zero && queue.TryTake(out var pack, left))
                {
                    // Older packs are taken out and discarded for good. For example, if 5 is
                    // expected and the queue holds 3 and then 5, pack 3 is dropped and pack 5 is
                    // returned.
                    if (pack.SeqNo >= expectSeqNo)
                    {
                        return pack;
                    }
                }
            } while ((ulong)(Stopwatch.GetTimestamp() - start) < timeoutTicks);

            // Reached once the full timeout has passed without a matching pack; packs that arrive
            // later stay in the queue for the next call.
            throw new TimeoutException("ReceiveAsync timed out");
        }

        public void Dispose()
        {
            queue.Dispose();
        }
    }
}
