/*
 * Drives a download through the base Exchange, which resends the last packet on timeout. It writes
 * each DATA block to Stream in order and reports the running byte count, with the total from tsize
 * when the server gave one.
 */
using System.Collections.Generic;
using System.IO;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// RRQ, then DATA and ACK until a short block. The request asks for tsize, so an OACK gives
    /// the total; a server that ignores options answers with the first block.
    /// </summary>
    internal sealed class TftpReadTransfer : TftpTransfer
    {
        public TftpReadTransfer(ITftpConnection connection, Stream targetStream) : base(connection, targetStream)
        {
        }

        protected override void Run(string remoteFileName, TftpTransferMode mode)
        {
            // A tsize of 0 asks the server to return the file's size in its OACK.
            var options = new Dictionary<string, string> { { TSIZE_OPTION, "0" } };
            long? totalBytes = null;
            long transferredBytes = 0;
            ushort block = 1;

            // Either an OACK or DATA block 1 is taken here, and Exchange passes over any other
            // packet.
            var answer = Exchange(new TftpReadRequestPacket(remoteFileName, mode, options), p => p is TftpOptionAckPacket || IsBlock(p, 1));
            if (answer is TftpOptionAckPacket optionAck)
            {
                if (optionAck.Options.TryGetValue(TSIZE_OPTION, out var size) && long.TryParse(size, out var total))
                {
                    totalBytes = total;
                }
                // ACK 0 confirms the OACK, and the answer to it must be DATA block 1.
                answer = Exchange(new TftpAckPacket(0), p => IsBlock(p, 1));
            }

            while (true)
            {
                var data = ((TftpDataPacket)answer).Data;
                Stream.Write(data, 0, data.Length);
                transferredBytes += data.Length;
                OnProgress(transferredBytes, totalBytes);

                var ack = new TftpAckPacket(block);
                // A block shorter than 512 bytes, including an empty one, is the last. Its ACK is
                // sent once and not waited on. For example, a 1024-byte file ends with an empty
                // block 3.
                if (data.Length < TftpDataPacket.BLOCK_SIZE)
                {
                    Connection.Send(ack);
                    return;
                }

                // block is a ushort, so after 65535 it wraps to 0, and the next DATA expected is
                // block 0.
                var next = ++block;
                answer = Exchange(ack, p => IsBlock(p, next));
            }
        }

        private static bool IsBlock(TftpPacket packet, ushort block)
        {
            return packet is TftpDataPacket data && data.Block == block;
        }
    }
}
