/*
 * Opcodes, error codes and transfer states used by the TFTP client.
 */
namespace Ixvotor.Core.Communicate.Tftp
{
    internal enum TftpOpCode : ushort
    {
        /// <summary>
        /// Opcodes are numbered 1 to 6 in order of declaration, following the standard TFTP
        /// opcodes: RRQ 1, WRQ 2, DATA 3, ACK 4, ERROR 5, OACK 6.
        /// </summary>
        RRQ = 1,
        WRQ,
        DATA,
        ACK,
        ERROR,
        OACK
    }

    internal enum TftpErrorCode : ushort
    {
        /// <summary>
        /// Error codes run from 0 to 8 in order of declaration.
        /// </summary>
        Undefined = 0,
        FileNotFound,
        AccessViolation,
        DiskFull,
        IllegalOperation,
        UnknownTransferId,
        FileAlreadyExists,
        NoSuchUser,
        RequestDenied
    }

    internal enum TftpTransferState
    {
        Idle = 0,
        RW_Request,
        RW_DataTransfer,
        Error,
        Busy
    }

    public enum TftpTransferMode
    {
        /// <summary>
        /// The only transfer mode defined.
        /// </summary>
        octet
    }
}
