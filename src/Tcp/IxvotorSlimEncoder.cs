/*
 * Always builds a single-buffer frame: a 2-byte big-endian length, a sequence number reversed from
 * host order, the payload, and its CRC16 high byte first. The length counts payload plus CRC, and
 * lengthAdjustment only enlarges the initial capacity.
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
    internal sealed class IxvotorSlimEncoder : MessageToMessageEncoder<IByteBuffer>, IIxvotorEncoder
    {
        private readonly int lengthAdjustment;
        public uint SeqNo { get; set; }

        public IxvotorSlimEncoder(int lengthFieldLength, int lengthAdjustment)
        {
            this.lengthAdjustment = lengthAdjustment;
        }

         protected override void Encode(IChannelHandlerContext context, IByteBuffer message, List<object> output)
         {
            var length = message.ReadableBytes;
            // Append CRC16, 2 bytes
            length += 2;

            if (length < 0)
            {
                throw new ArgumentException("Adjusted frame length (" + length + ") is less than zero");
            }

            // Taken before the payload is copied, since WriteBytes(message) drains the message's
            // readable bytes.
            var calculatedCRC16Bytes = BitConverter.GetBytes(CRCHelper.CRC16_CCITT_V1(message));

            // Payloads of up to 65533 bytes fit, since 65533 + 2 = 65535.
            if (length >= 65536)
            {
                throw new ArgumentException("length of object does not fit into a short integer: " + length);
            }

            var lenBuffer = context.Allocator.Buffer(length + lengthAdjustment);
            // The short cast keeps the low 16 bits, so 65535 is written as FF FF.
            lenBuffer = lenBuffer.WriteShort((short)length);

            // Append SeqNo
            var seqNoBytes = BitConverter.GetBytes(SeqNo);
            // Reversed unconditionally, giving big-endian order on a little-endian host.
            Array.Reverse(seqNoBytes);
            lenBuffer.WriteBytes(seqNoBytes);

            // Append message
            lenBuffer.WriteBytes(message);

            // Append CRC16
            lenBuffer.WriteByte(calculatedCRC16Bytes[1]);
            lenBuffer.WriteByte(calculatedCRC16Bytes[0]);
            output.Add(lenBuffer);
         }
     }
 }
