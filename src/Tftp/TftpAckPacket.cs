using System.IO;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// ACK: the block number it acknowledges; 0 answers a write request.
    /// </summary>
    internal sealed class TftpAckPacket : TftpPacket
    {
        public override TftpOpCode OpCode => TftpOpCode.ACK;

        public ushort Block { get; }

        public TftpAckPacket(ushort block)
        {
            Block = block;
        }

        protected override void WriteBody(Stream stream)
        {
            WriteUInt16(stream, Block);
        }
    }
}
