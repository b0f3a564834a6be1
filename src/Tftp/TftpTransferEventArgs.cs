/*
 * Event data that TftpTransfer raises and TftpClientChannel passes on unchanged. Progress carries
 * the bytes moved so far and the total when known, and error carries the failure's message.
 */
using System;

namespace Ixvotor.Core.Communicate.Tftp
{
    public class TftpTransferProgressEventArgs : EventArgs
    {
        public long TransferredBytes { get; }

        /// <summary>
        /// Null while the size is not known.
        /// </summary>
        public long? TotalBytes { get; }

        public TftpTransferProgressEventArgs(long transferredBytes, long? totalBytes)
        {
            TransferredBytes = transferredBytes;
            TotalBytes = totalBytes;
        }
    }

    public class TftpTransferErrorEventArgs : EventArgs
    {
        public string Message { get; }

        public TftpTransferErrorEventArgs(string message)
        {
            Message = message;
        }
    }
}
