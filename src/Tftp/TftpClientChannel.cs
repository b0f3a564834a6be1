/*
 * Runs one blocking TFTP read or write per call against a fixed server endpoint, building a fresh
 * TftpConnection and transfer each time and disposing it at the end. The file-name overloads open
 * or create the local file and hand its stream to the stream overloads. Run forwards the
 * transfer's Progress and Error events as the channel's own, and moves _State from request to data
 * transfer, then to Idle or Error.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using NLog;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// TFTP client for one server. Each transfer runs on a connection of its own; the channel
    /// keeps the state of the last one, and the server counts as ready while it is Idle.
    /// </summary>
    public class TftpClientChannel : ITftpClientChannel
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IPEndPoint _Server;
        private TftpTransferState _State = TftpTransferState.Idle;

        public bool IsServerReady => _State == TftpTransferState.Idle;

        public event EventHandler<TftpTransferErrorEventArgs>? Error;
        public event EventHandler<TftpTransferProgressEventArgs>? Progress;

        public TftpClientChannel(string serverIp, int serverPort = 69)
        {
            // IPAddress.Parse accepts only a literal address, not a host name, and throws
            // FormatException on anything else.
            _Server = new IPEndPoint(IPAddress.Parse(serverIp), serverPort);
        }

        public bool Download(string remoteFileName, Stream targetStream, TftpTransferMode mode = TftpTransferMode.octet, CancellationToken token = default)
        {
            return Run(new TftpReadTransfer(new TftpConnection(_Server), targetStream), remoteFileName, mode, token);
        }

        public bool Download(string remoteFileName, string localFullFileName, TftpTransferMode mode = TftpTransferMode.octet, CancellationToken token = default)
        {
            // File.Create truncates an existing local file before the download starts, so a failed
            // download leaves whatever blocks had arrived.
            using var stream = File.Create(localFullFileName);
            return Download(remoteFileName, stream, mode, token);
        }

        public bool Upload(string remoteFileName, Stream localFileStream, TftpTransferMode mode = TftpTransferMode.octet, CancellationToken token = default)
        {
            return Run(new TftpWriteTransfer(new TftpConnection(_Server), localFileStream), remoteFileName, mode, token);
        }

        public bool Upload(string remoteFileName, string localFullFileName, TftpTransferMode mode = TftpTransferMode.octet, CancellationToken token = default)
        {
            using var stream = File.OpenRead(localFullFileName);
            return Upload(remoteFileName, stream, mode, token);
        }

        private bool Run(ITftpTransfer transfer, string remoteFileName, TftpTransferMode mode, CancellationToken token)
        {
            using (transfer)
            {
                // IsServerReady is false from here until a successful end. A failed transfer
                // leaves it false until a later transfer succeeds.
                _State = TftpTransferState.RW_Request;
                transfer.Progress += (s, e) =>
                {
                    // The first progress report comes after the first data block, and it marks the
                    // data phase.
                    _State = TftpTransferState.RW_DataTransfer;
                    Progress?.Invoke(this, e);
                };
                transfer.Error += (s, e) => Error?.Invoke(this, e);

                var ok = transfer.Start(remoteFileName, mode, token);
                // Start reports failure as false after raising Error, so the state is set here for
                // both outcomes before the using disposes the transfer.
                _State = ok ? TftpTransferState.Idle : TftpTransferState.Error;
                logger.Info($"TFTP {transfer.GetType().Name} {remoteFileName} with {_Server}: {(ok ? "done" : "failed")}");
                return ok;
            }
        }
    }
}
