/*
 * Computes a CRC16 one byte at a time, using a 256-entry table built once when the class is first
 * used. CRC16_CCITT takes the starting value as a parameter, so one CRC can be carried across
 * several arrays by passing each result into the next call.
 */
namespace Ixvotor.Core.Common
{
    /// <summary>
    /// CRC16 CCITT (polynomial 0x1021) in reflected form, 0x8408. From 0, ASCII "123456789" gives
    /// 0x2189.
    /// </summary>
    public static class CRC
    {
        public static readonly ushort[] CRC_TABLE = BuildTable();

        private static ushort[] BuildTable()
        {
            var table = new ushort[256];
            for (int i = 0; i < table.Length; i++)
            {
                var value = (ushort)i;
                for (int bit = 0; bit < 8; bit++)
                {
                    // Each table entry is the index shifted right eight times, folding in 0x8408
                    // whenever the bit shifted out is 1.
                    value = (value & 1) != 0 ? (ushort)((value >> 1) ^ 0x8408) : (ushort)(value >> 1);
                }
                table[i] = value;
            }
            return table;
        }

        public static ushort CRC16_CCITT(byte[] data, ushort crc)
        {
            foreach (var b in data)
            {
                // The low byte of crc XOR the data byte picks the table entry, which is then XORed
                // with the high byte shifted down into the low byte.
                crc = (ushort)((crc >> 8) ^ CRC_TABLE[(byte)(crc ^ b)]);
            }
            return crc;
        }
    }
}
