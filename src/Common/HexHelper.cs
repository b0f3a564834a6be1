using System;
using System.Linq;
using System.Text;

namespace Ixvotor.Core.Common
{
    /// <summary>
    /// Upper-case hex text for byte arrays, and the way back.
    /// </summary>
    public static class HexHelper
    {
        public static string ByteToHexStr(this byte[] data, bool withSpace)
        {
            return ByteToHexStr(data, data?.Length ?? 0, withSpace);
        }

        /// <summary>
        /// Only the first count bytes, for a pooled array longer than its data.
        /// </summary>
        public static string ByteToHexStr(byte[] data, int count, bool withSpace)
        {
            var sb = new StringBuilder(count * 3);
            for (int i = 0; i < count; i++)
            {
                if (withSpace && i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static string ToHexString(byte[] data)
        {
            return ByteToHexStr(data, false);
        }

        /// <summary>
        /// Throws on a part that is not a hex byte.
        /// </summary>
        public static byte[] HexStrToBytes(string hex, string separator)
        {
            return hex.Split(separator).Select(t => Convert.ToByte(t, 16)).ToArray();
        }
    }
}
