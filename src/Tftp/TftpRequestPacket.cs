/*
 * Base for read and write requests. It holds the file name, mode and options and writes them after
 * the opcode that TftpPacket.GetBytes puts first, while a subclass supplies the opcode.
 */
using System.Collections.Generic;
using System.IO;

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

        /// <summary>
        /// Starts with an empty name, octet mode and an empty option set.
        /// </summary>
        protected TftpRequestPacket() : this(string.Empty, TftpTransferMode.octet, new Dictionary<string, string>())
        {
        }

        protected override void WriteBody(Stream stream)
        {
            WriteString(stream, FileName);
            // The mode goes out as the enum member's name, for example octet for
            // TftpTransferMode.octet.
            WriteString(stream, Mode.ToString());
            WriteOptions(stream, Options);
        }
    }
}
