using System;
using System.IO;
using System.Threading;
using NLog;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// What a read and a write share: each send-and-wait step runs through a TftpCommand, so a
    /// timeout resends up to RETRANSMIT attempts. A server ERROR, the last timeout or a cancelled
    /// token ends the transfer with an Error event and false.
    /// </summary>
    internal abstract class TftpTransfer : ITftpTransfer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected const string TSIZE_OPTION = "tsize";
        private const int TIMEOUT_SECONDS = 2;
        private const int RETRANSMIT = 3;

        protected ITftpConnection Connection { get; }
        protected Stream Stream { get; }
        private CancellationToken _Token;

        public event EventHandler<TftpTransferProgressEventArgs> Progress;
        public event EventHandler<TftpTransferErrorEventArgs> Error;

        protected TftpTransfer(ITftpConnection connection, Stream stream)
        {
            Connection = connection;
            Connection.TimeoutSeconds = TIMEOUT_SECONDS;
            Stream = stream;
        }

        public bool Start(string remoteFileName, TftpTransferMode mode, CancellationToken token)
        {
            _Token = token;
            try
            {
                Run(remoteFileName, mode);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"TFTP transfer of {remoteFileName} with {Connection.RemoteEndPoint} failed");
                Error?.Invoke(this, new TftpTransferErrorEventArgs(ex.Message));
                return false;
            }
        }

        protected abstract void Run(string remoteFileName, TftpTransferMode mode);

        /// <summary>
        /// Sends the packet and waits for the answer that accepted takes, passing over others. An
        /// ERROR answer throws with the server's code and text.
        /// </summary>
        protected TftpPacket Exchange(TftpPacket packet, Func<TftpPacket, bool> accepted)
        {
            var command = new TftpCommand
            {
                Parameter = packet,
                CommandCode = new TftpCommandCode { Retransmit = RETRANSMIT },
                CommandAction = request =>
                {
                    _Token.ThrowIfCancellationRequested();
                    var answer = Connection.Send(request).Receive();
                    while (!(answer is TftpErrorPacket) && !accepted(answer))
                    {
                        answer = Connection.Receive();
                    }
                    return answer;
                },
            };

            var result = command.Execute();
            if (result is TftpErrorPacket error)
            {
                throw new IOException($"TFTP error {(ushort)error.ErrorCode} ({error.ErrorCode}): {error.Message}");
            }
            return result;
        }

        protected void OnProgress(long transferredBytes, long? totalBytes)
        {
            Progress?.Invoke(this, new TftpTransferProgressEventArgs(transferredBytes, totalBytes));
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
