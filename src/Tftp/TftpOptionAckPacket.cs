using System.Collections.Generic;
using System.IO;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// OACK (RFC 2347): the request options the server accepted, as name, 0, value, 0.
    /// </summary>
    internal sealed class TftpOptionAckPacket : TftpPacket
    {
        public override TftpOpCode OpCode => TftpOpCode.OACK;

        public Dictionary<string, string> Options { get; }

        public TftpOptionAckPacket(Dictionary<string, string> options)
        {
            Options = options;
        }

        protected override void WriteBody(Stream stream)
        {
            WriteOptions(stream, Options);
        }
    }
}
