/*
 * Unlike IxvotorEncoder, this copies the payload into one pooled buffer instead of retaining it.
 * The caller's message is drained and then released by the base encoder, while the single frame
 * buffer travels on. SeqNo is read during Encode, so it must be set before the write reaches this
 * handler.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Common.Internal;
using DotNetty.Transport.Channels;
using System;
using System.Collections.Generic;
using Ixvotor.Core.Communicate.Helper;
using static DotNetty.Buffers.ByteOrder;

namespace Ixvotor.Core.Communicate.Tcp
{
    /// <summary>
    /// Builds the same layout as IxvotorEncoder, but in a single buffer: length field, 4-byte
    /// sequence number, payload, then an optional CRC16 with the high byte first on a little-endian
    /// host. The length field counts payload, CRC and, optionally, the length field itself. Here
    /// lengthAdjustment only enlarges the initial buffer size and is not added to the length.
    /// </summary>
    public class IxvotorMergedEncoder : MessageToMessageEncoder<IByteBuffer>, IIxvotorEncoder
    {
        private readonly ByteOrder byteOrder;
        private readonly int lengthFieldLength;
        private readonly bool lengthFieldIncludesLengthFieldLength;
        private readonly int lengthAdjustment;
        private readonly bool appendCRC16;
        public bool Resend { get; set; }
        /// <summary>
        /// Copied into each frame unchanged; nothing here advances it.
        /// </summary>
        public uint SeqNo { get; set; }

        /// <summary>
        /// Big-endian, with the length field not counted in itself and the CRC appended.
        /// </summary>
        public IxvotorMergedEncoder(int lengthFieldLength, int lengthAdjustment)
            : this(BigEndian, lengthFieldLength, lengthAdjustment, false, true)
        {
        }
        public IxvotorMergedEncoder(ByteOrder byteOrder, int lengthFieldLength, int lengthAdjustment, bool lengthFieldIncludesLengthFieldLength, bool appendCRC16)
        {
            if (1 != lengthFieldLength && 2 != lengthFieldLength && 3 != lengthFieldLength && 4 != lengthFieldLength && 8 != lengthFieldLength)
            {
                throw new ArgumentException("lengthFieldLength must be either 1, 2, 3, 4, or 8: " + lengthFieldLength, nameof(lengthFieldLength));
            }

            this.byteOrder = byteOrder;
            this.lengthFieldLength = lengthFieldLength;
            this.lengthFieldIncludesLengthFieldLength = lengthFieldIncludesLengthFieldLength;
            this.lengthAdjustment = lengthAdjustment;
            this.appendCRC16 = appendCRC16;
        }

         protected override void Encode(IChannelHandlerContext context, IByteBuffer message, List<object> output)
         {
            var length = message.ReadableBytes;
            var calculatedCRC16Bytes = new byte[2];
            // Append CRC16, 2 bytes
            if (appendCRC16)
            {
                length += 2;
                // The CRC must be taken before the payload is copied, because WriteBytes(message)
                // advances the message's reader index and leaves it with no readable bytes.
                calculatedCRC16Bytes = BitConverter.GetBytes(CRCHelper.CRC16_CCITT_V1(message));
            }

            // Add the length of the length field
            if (this.lengthFieldIncludesLengthFieldLength)
            {
                length += this.lengthFieldLength;
            }

            if (length < 0)
            {
                throw new ArgumentException("Adjusted frame length (" + length + ") is less than zero");
            }

            // Capacity is only a starting size, and the buffer grows if the writes exceed it. For
            // a 10-byte payload with CRC, an uncounted 2-byte field and lengthAdjustment 8, length
            // is 12 and capacity 20, and 2 + 4 + 10 + 2 = 18 bytes are written.
            var lenBuffer = context.Allocator.Buffer(length + lengthAdjustment);

            switch (this.lengthFieldLength)
            {
                case 1:
                    if (length >= 256)
                    {
                        // Released before throwing, since nothing else would free the buffer.
                        lenBuffer.Release();
                        throw new ArgumentException("length of object does not fit into one byte: " + length);
                    }
                    lenBuffer = lenBuffer.WriteByte((byte)length);
                    break;
                case 2:
                    if (length >= 65536)
                    {
                        lenBuffer.Release();
                        throw new ArgumentException("length of object does not fit into a short integer: " + length);
                    }
                    // The short cast keeps the low 16 bits, so lengths up to 65535 are written
                    // correctly.
                    lenBuffer = this.byteOrder == BigEndian ? lenBuffer.WriteShort((short)length) : lenBuffer.WriteShortLE((short)length);
                    break;
                case 3:
                    if (length >= 16777216)
                    {
                        lenBuffer.Release();
                        throw new ArgumentException("length of object does not fit into a medium integer: " + length);
                    }
                    lenBuffer = this.byteOrder == BigEndian ? lenBuffer.WriteMedium(length) : lenBuffer.WriteMediumLE(length);
                    break;
                case 4:
                    // An int length always fits in 4 or 8 bytes, so there is no range check.
                    lenBuffer = this.byteOrder == BigEndian ? lenBuffer.WriteInt(length) : lenBuffer.WriteIntLE(length);
                    break;
                case 8:
                    lenBuffer = this.byteOrder == BigEndian ? lenBuffer.WriteLong(length) : lenBuffer.WriteLongLE(length);
                    break;
                default:
                    throw new Exception("Unknown length field length");
            }

            // Append SeqNo
            var seqNoBytes = BitConverter.GetBytes(SeqNo);
            // On a little-endian host the reversal turns BitConverter's host order into
            // big-endian.
            if (this.byteOrder == BigEndian)
            {
                Array.Reverse(seqNoBytes);
            }
            lenBuffer.WriteBytes(seqNoBytes);

            // Append message
            lenBuffer.WriteBytes(message);

            // Append CRC16
            if (appendCRC16)
             {
                 // Index 1 of BitConverter's output is the high byte on a little-endian host, so
                 // the CRC goes out high byte first regardless of byteOrder.
                 lenBuffer.WriteByte(calculatedCRC16Bytes[1]);
                 lenBuffer.WriteByte(calculatedCRC16Bytes[0]);
            }

            // Exactly one buffer is emitted per message, and the next handler takes ownership of
            // it.
            output.Add(lenBuffer);
         }
     }
 }
