/*
 * Computes a table-driven 16-bit CRC over a buffer's readable bytes, starting from zero and
 * returning zero for an empty buffer.
 */
using DotNetty.Buffers;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate.Helper
{
    internal class CRCHelper
    {
        public static ushort CRC16_CCITT_V1(in IByteBuffer data)
        {
            ushort retval = 0;

            if (!data.IsReadable())
            {
                return retval;
            }

            for (int i = 0; i < data.ReadableBytes; i++)
            {
                // GetByte reads relative to ReaderIndex without moving it, so the buffer can still
                // be written out afterwards.
                var b = (byte)(retval ^ data.GetByte(data.ReaderIndex + i));
                retval = (ushort)((retval >> 8) ^ Common.CRC.CRC_TABLE[b]);
            }
            return retval;
        }
    }
}
