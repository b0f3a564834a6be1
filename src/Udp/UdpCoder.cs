/*
 * Builds and parses the UDP frame used by UdpClient: a 2-byte length, a 4-byte sequence number,
 * the content and a 2-byte CRC, big-endian by default. The length counts content plus CRC only,
 * and content starts at offset 6. Extension methods read the length and sequence fields from an
 * IByteBuffer, and Encode writes them in the same byte order.
 */
using System;
using System.Linq;
using DotNetty.Buffers;


namespace Ixvotor.Core.Communicate.Udp
{
    internal static class UdpCoder
    {
        #region udp定义

        public const ByteOrder BIG_ENDIAN_BYTE_ORDER = ByteOrder.BigEndian;

        public const ushort LENGTH_FIELD_OFFSET = 0;
        public const ushort LENGTH_FIELD_LENGTH = 2;

        public const ushort SEQUENCE_FIELD_OFFSET = 2;
        public const ushort SEQUENCE_FIELD_LENGTH = 4;

        public const ushort CONTENT_FIELD_OFFSET = 6;

        public const ushort CRC_FIELD_LENGTH = 2;

        public const ushort HEADER_FIELD_LENGTH = 4;
        #endregion        

        #region IByteBuffer扩展方法
        /// <summary>
        /// Consumes exactly length bytes from the buffer's reader index into a new array.
        /// </summary>
        public static byte[] ReadBytes(IByteBuffer byteBuffer, int length)
        {
            var readBytes = new byte[length];
            byteBuffer.ReadBytes(readBytes);
            return readBytes;
        }

        public static ushort GetLength(this IByteBuffer buffer, int offset, ByteOrder byteOrder = BIG_ENDIAN_BYTE_ORDER)
        {
            return byteOrder == BIG_ENDIAN_BYTE_ORDER
                ? buffer.GetUnsignedShort(offset)
                : buffer.GetUnsignedShortLE(offset);
        }

        public static ushort ReadLength(this IByteBuffer buffer, ByteOrder byteOrder = BIG_ENDIAN_BYTE_ORDER)
        {
            return byteOrder == BIG_ENDIAN_BYTE_ORDER
                ? buffer.ReadUnsignedShort()
                : buffer.ReadUnsignedShortLE();
        }

        public static uint ReadSeqNo(this IByteBuffer byteBuffer, ByteOrder byteOrder = BIG_ENDIAN_BYTE_ORDER, int length = SEQUENCE_FIELD_LENGTH)
        {
            return ReadBytes(byteBuffer, length).ToSeqNo(byteOrder);
        }

        /// <summary>
        /// Mutates the array in place; reversing big-endian wire bytes puts the low byte first,
        /// which BitConverter reads as a uint on a little-endian host. Example: 00 00 00 05 reads
        /// as 5.
        /// </summary>
        private static uint ToSeqNo(this byte[] bytes, ByteOrder byteOrder)
        {
            if (byteOrder == BIG_ENDIAN_BYTE_ORDER)
            {
                Array.Reverse(bytes);
            }

            return BitConverter.ToUInt32(bytes, 0);
        }

        #endregion
        /// <summary>
        /// Example: a 10-byte command gives length field 12 (10 plus CRC) and an 18-byte buffer;
        /// with seqNo 5, big-endian, the frame starts 00 0C 00 00 00 05. The crc array is written
        /// as given, while the length assumes it is 2 bytes.
        /// </summary>
        public static IByteBuffer Encode(byte[] command, uint seqNo, byte[] crc, ByteOrder byteOrder = BIG_ENDIAN_BYTE_ORDER)
        {
            var length = command.Length + CRC_FIELD_LENGTH;

            var packBuff = Unpooled.Buffer(length + LENGTH_FIELD_LENGTH + SEQUENCE_FIELD_LENGTH);
            packBuff.WriteLength((ushort)length, byteOrder);
            packBuff.WriteSeqNo(seqNo, byteOrder);
            packBuff.WriteBytes(command);
            packBuff.WriteBytes(crc);
            return packBuff;
        }

        private static void WriteLength(this IByteBuffer buffer, ushort length, ByteOrder byteOrder)
        {
            if (byteOrder == BIG_ENDIAN_BYTE_ORDER)
                buffer.WriteUnsignedShort(length);
            else
                buffer.WriteUnsignedShortLE(length);
        }

        private static void WriteSeqNo(this IByteBuffer buffer, uint seqNo, ByteOrder byteOrder)
        {
            var seqBytes = BitConverter.GetBytes(seqNo);
            if (byteOrder == BIG_ENDIAN_BYTE_ORDER)
            {
                Array.Reverse(seqBytes);
            }
            buffer.WriteBytes(seqBytes);
        }

        /// <summary>
        /// CRC-16 of the data from Common.CRC, with the BitConverter bytes reversed for big-endian
        /// so they follow the wire order Encode uses.
        /// </summary>
        public static byte[] CalcCRC(byte[] data, ByteOrder byteOrder = BIG_ENDIAN_BYTE_ORDER)
        {
            var crc = BitConverter.GetBytes(Common.CRC.CRC16_CCITT(data, 0));

            return byteOrder == BIG_ENDIAN_BYTE_ORDER
                ? crc.Reverse().ToArray()
                : crc;
        }
    }
}
