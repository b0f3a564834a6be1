using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// A TFTP packet: a big-endian opcode, then the fields of its kind.
    /// </summary>
    internal abstract class TftpPacket
    {
        public abstract TftpOpCode OpCode { get; }

        /// <summary>
        /// The packet as it goes on the wire.
        /// </summary>
        public byte[] GetBytes()
        {
            using var stream = new MemoryStream();
            WriteUInt16(stream, (ushort)OpCode);
            WriteBody(stream);
            return stream.ToArray();
        }

        protected abstract void WriteBody(Stream stream);

        protected static void WriteUInt16(Stream stream, ushort value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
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

        /// <summary>
        /// Each option as name, 0, value, 0 (RFC 2347).
        /// </summary>
        protected static void WriteOptions(Stream stream, Dictionary<string, string> options)
        {
            foreach (var option in options ?? new Dictionary<string, string>())
            {
                WriteString(stream, option.Key);
                WriteString(stream, option.Value);
            }
        }

        /// <summary>
        /// Reads a packet the server sent: DATA, ACK, ERROR or OACK. Anything else throws.
        /// </summary>
        public static TftpPacket Parse(byte[] data, int count)
        {
            if (count < 4)
            {
                throw new InvalidDataException($"TFTP packet too short: {count} bytes");
            }

            var field = (ushort)(data[2] << 8 | data[3]);
            switch ((TftpOpCode)(data[0] << 8 | data[1]))
            {
                case TftpOpCode.DATA:
                    return new TftpDataPacket(field, data.AsSpan(4, count - 4).ToArray());
                case TftpOpCode.ACK:
                    return new TftpAckPacket(field);
                case TftpOpCode.ERROR:
                    return new TftpErrorPacket((TftpErrorCode)field, Encoding.ASCII.GetString(data, 4, count - 4).Split('\0')[0]);
                case TftpOpCode.OACK:
                    var strings = Encoding.ASCII.GetString(data, 2, count - 2).Split('\0');
                    var options = new Dictionary<string, string>();
                    for (int i = 0; i + 1 < strings.Length; i += 2)
                    {
                        options[strings[i].ToLowerInvariant()] = strings[i + 1];
                    }
                    return new TftpOptionAckPacket(options);
                default:
                    throw new InvalidDataException($"Unexpected TFTP opcode {data[0] << 8 | data[1]}");
            }
        }
    }
}
