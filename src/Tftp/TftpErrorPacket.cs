/*
 * Holds a TFTP ERROR's code and text. Parse builds it from a received packet,
 * TftpTransfer.Exchange turns it into an IOException, and WriteBody gives the wire form as the
 * code followed by zero-terminated ASCII text.
 */
using System.IO;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// ERROR: error code and message; it ends the transfer.
    /// </summary>
    internal sealed class TftpErrorPacket : TftpPacket
    {
        public override TftpOpCode OpCode => TftpOpCode.ERROR;

        public TftpErrorCode ErrorCode { get; }

        public string Message { get; }

        public TftpErrorPacket(TftpErrorCode errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }

        protected override void WriteBody(Stream stream)
        {
            WriteUInt16(stream, (ushort)ErrorCode);
            WriteString(stream, Message);
        }
    }
}
