/*
 * Client side of TFTP transfers. It downloads into a stream or a local file, uploads from either,
 * and reports errors and progress through events. Each call returns a bool and takes an optional
 * cancellation token. Octet is the only transfer mode.
 */
using System;
using System.IO;
using System.Threading;

namespace Ixvotor.Core.Communicate.Tftp
{
    public interface ITftpClientChannel
    {
        bool IsServerReady { get; }

        event EventHandler<TftpTransferErrorEventArgs>? Error;
        event EventHandler<TftpTransferProgressEventArgs>? Progress;

        bool Download(string remoteFileName, Stream targetStream, TftpTransferMode mode = TftpTransferMode.octet, CancellationToken token = default);
        bool Download(string remoteFileName, string localFullFileName, TftpTransferMode mode = TftpTransferMode.octet, CancellationToken token = default);

        bool Upload(string remoteFileName, Stream localFileStream, TftpTransferMode mode = TftpTransferMode.octet, CancellationToken token = default);
        bool Upload(string remoteFileName, string localFullFileName, TftpTransferMode mode = TftpTransferMode.octet, CancellationToken token = default);
    }
}
