using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// RRQ/WRQ: opcode, file name, 0, mode, 0 (RFC 1350), then each option as name, 0, value, 0
    /// (RFC 2347).
    /// </summary>
    internal abstract class TftpRequestPacket : TftpPacket
    {
        public string FileName { get; set; }

        public TftpTransferMode Mode { get; set; }

        public Dictionary<string, string> Options { get; set; }

        protected TftpRequestPacket(string fileName, TftpTransferMode mode, Dictionary<string, string> options)
        {
            FileName = fileName;
            Mode = mode;
            Options = options;
        }

        protected TftpRequestPacket() : this(string.Empty, TftpTransferMode.octet, new Dictionary<string, string>())
        {
        }

        public override byte[] GetBytes()
        {
            using var stream = new MemoryStream();
            stream.WriteByte(0);
            stream.WriteByte((byte)OpCode);
            WriteString(stream, FileName);
            WriteString(stream, Mode.ToString());
            foreach (var option in Options ?? new Dictionary<string, string>())
            {
                WriteString(stream, option.Key);
                WriteString(stream, option.Value);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// ASCII text with its terminating zero byte.
        /// </summary>
        protected static void WriteString(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.WriteByte(0);
        }
    }
}
