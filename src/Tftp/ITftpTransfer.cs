/*
 * One disposable transfer, started with a remote file name, mode and token. It reports progress
 * and errors through events and returns a bool.
 */
using System;
using System.Threading;

namespace Ixvotor.Core.Communicate.Tftp
{
    internal interface ITftpTransfer : IDisposable
    {
        event EventHandler<TftpTransferProgressEventArgs> Progress;
        event EventHandler<TftpTransferErrorEventArgs> Error;
        bool Start(string remoteFileName, TftpTransferMode mode, CancellationToken token);
    }
}
