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
        public abstract byte[] GetBytes();
    }
}
