using System.IO;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// DATA: block number, then up to 512 bytes; a shorter block ends the transfer.
    /// </summary>
    internal sealed class TftpDataPacket : TftpPacket
    {
        public const int BLOCK_SIZE = 512;

        public override TftpOpCode OpCode => TftpOpCode.DATA;

        public ushort Block { get; }

        public byte[] Data { get; }

        public TftpDataPacket(ushort block, byte[] data)
        {
            Block = block;
            Data = data;
        }

        protected override void WriteBody(Stream stream)
        {
            WriteUInt16(stream, Block);
            stream.Write(Data, 0, Data.Length);
        }
    }
}
