/*
 * Frames an outbound payload by emitting several separate buffers in order. These are a length
 * field of 1, 2, 3, 4 or 8 bytes, a 4-byte sequence number taken from SeqNo, the payload itself
 * and, when enabled, a 2-byte CRC16 of the payload. The constructor overloads all funnel into the
 * last one, which validates the field width and defaults to big-endian. SeqNo is read at each
 * Encode, so it must be set before the message reaches this handler.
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
    public class IxvotorEncoder : MessageToMessageEncoder<IByteBuffer>, IIxvotorEncoder
    {
        private readonly ByteOrder byteOrder;
        private readonly int lengthFieldLength;
        private readonly bool lengthFieldIncludesLengthFieldLength;
        private readonly int lengthAdjustment;
        private readonly bool appendCRC16;
        /// <summary>
        /// Written as-is into every frame; nothing here increments it.
        /// </summary>
        public uint SeqNo { get; set; }

        /// <summary>
        /// Defaults are no length adjustment, a length field not counted in itself, CRC appended,
        /// and big-endian order.
        /// </summary>
        public IxvotorEncoder(int lengthFieldLength)
            : this(lengthFieldLength, false, true)
        {
        }

        public IxvotorEncoder(int lengthFieldLength, bool lengthFieldIncludesLengthFieldLength)
            : this(lengthFieldLength, 0, lengthFieldIncludesLengthFieldLength, true)
        {
        }
        public IxvotorEncoder(int lengthFieldLength, bool lengthFieldIncludesLengthFieldLength, bool appendCRC16)
            : this(lengthFieldLength, 0, lengthFieldIncludesLengthFieldLength, appendCRC16)
        {
        }

        public IxvotorEncoder(int lengthFieldLength, int lengthAdjustment)
            : this(lengthFieldLength, lengthAdjustment, false, true)
        {
        }
        public IxvotorEncoder(int lengthFieldLength, int lengthAdjustment, bool lengthFieldIncludesLengthFieldLength, bool appendCRC16)
            : this(BigEndian, lengthFieldLength, lengthAdjustment, lengthFieldIncludesLengthFieldLength, appendCRC16)
        {
        }
        public IxvotorEncoder(ByteOrder byteOrder, int lengthFieldLength, int lengthAdjustment, bool lengthFieldIncludesLengthFieldLength, bool appendCRC16)
        {
            // Other widths are rejected up front, which also leaves the switch default in Encode
            // unreachable.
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
            // Append the length field
            var length = message.ReadableBytes + this.lengthAdjustment;
             // Append CRC16, 2 bytes
            if (appendCRC16)
            {
                // The value counts payload, adjustment, CRC and optionally the length field, but
                // never the 4-byte sequence number. For a 10-byte payload, adjustment 0, CRC on
                // and an uncounted 2-byte field, it is 12. The whole frame is then 2 + 4 + 10 + 2
                // = 18 bytes, and the value is 14 if the field counts itself.
                length += 2;
            }

            // Add the length of the length field
            if (this.lengthFieldIncludesLengthFieldLength)
            {
                length += this.lengthFieldLength;
            }

            // Only a negative lengthAdjustment larger than the rest of the sum can make this fire.
            if (length < 0)
            {
                throw new ArgumentException("Adjusted frame length (" + length + ") is less than zero");
            }

            switch (this.lengthFieldLength)
            {
                case 1:
                    if (length >= 256)
                    {
                        throw new ArgumentException("length of object does not fit into one byte: " + length);
                    }
                    output.Add(context.Allocator.Buffer(1).WriteByte((byte)length));
                    break;
                case 2:
                    if (length >= 65536)
                    {
                        throw new ArgumentException("length of object does not fit into a short integer: " + length);
                    }
                    // The short cast keeps the low 16 bits, so lengths from 32768 to 65535 still
                    // go out as the intended unsigned value.
                    output.Add(this.byteOrder == BigEndian ? context.Allocator.Buffer(2).WriteShort((short)length) : context.Allocator.Buffer(2).WriteShortLE((short)length));
                    break;
                case 3:
                    if (length >= 16777216)
                    {
                        throw new ArgumentException("length of object does not fit into a medium integer: " + length);
                    }
                    output.Add(this.byteOrder == BigEndian ? context.Allocator.Buffer(3).WriteMedium(length) : context.Allocator.Buffer(3).WriteMediumLE(length));
                    break;
                case 4:
                    // No range check is needed here, because an int length always fits in 4 or 8
                    // bytes.
                    output.Add(this.byteOrder == BigEndian ? context.Allocator.Buffer(4).WriteInt(length) : context.Allocator.Buffer(4).WriteIntLE(length));
                    break;
                case 8:
                    output.Add(this.byteOrder == BigEndian ? context.Allocator.Buffer(8).WriteLong(length) : context.Allocator.Buffer(8).WriteLongLE(length));
                    break;
                default:
                    throw new Exception("Unknown length field length");
            }

            // Append SeqNo
            var seqNoBytes = BitConverter.GetBytes(SeqNo);
            // BitConverter yields host order. On a little-endian host the reversal gives
            // big-endian, so SeqNo 1 becomes 00 00 00 01.
            if (this.byteOrder == BigEndian)
            {
                Array.Reverse(seqNoBytes);
            }
            // The payload that follows is Retained because MessageToMessageEncoder releases its
            // input when Encode returns; the extra reference keeps it alive for the outbound
            // write.
            output.Add(context.Allocator.Buffer(sizeof(uint)).WriteBytes(seqNoBytes));

            // Append message
            // 不需要为了 header 修改 Message
            output.Add(message.Retain());

            // Append CRC16
            if (appendCRC16)
             {
                 // 计算 CRC16 校验值
                 var calculatedCRC16Value = CRCHelper.CRC16_CCITT_V1(message);
                 // Computing the CRC after the payload was queued is harmless because the helper
                 // reads without moving the reader index. Only the payload is covered, not the
                 // length field or sequence number.
                 var calculatedCRC16Bytes = BitConverter.GetBytes(calculatedCRC16Value);

                 // 注意大小端处理
                 output.Add(context.Allocator.Buffer(1).WriteByte(calculatedCRC16Bytes[1]));
                 // Writing index 1 then index 0 puts the high byte first on a little-endian host,
                 // whatever byteOrder says.
                 output.Add(context.Allocator.Buffer(1).WriteByte(calculatedCRC16Bytes[0]));
             }
         }
     }
 }
