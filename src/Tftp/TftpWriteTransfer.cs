/*
 * Uploads the stream from its current position through Exchange, which resends each packet on
 * timeout until its answer comes. It sends 512-byte blocks numbered from 1 and reports the bytes
 * sent once each block is acknowledged.
 */
using System.Collections.Generic;
using System.IO;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// WRQ, then ACK and DATA until a short block. The request gives the stream's length as tsize
    /// when it is known; an OACK is taken as ACK 0.
    /// </summary>
    internal sealed class TftpWriteTransfer : TftpTransfer
    {
        public TftpWriteTransfer(ITftpConnection connection, Stream localStream) : base(connection, localStream)
        {
        }

        protected override void Run(string remoteFileName, TftpTransferMode mode)
        {
            // A non-seekable stream sends no tsize and reports a null total. A seekable 1300-byte
            // file at position 0 gives tsize 1300.
            long? totalBytes = Stream.CanSeek ? Stream.Length - Stream.Position : null;
            var options = new Dictionary<string, string>();
            if (totalBytes.HasValue)
            {
                options[TSIZE_OPTION] = totalBytes.Value.ToString();
            }

            Exchange(new TftpWriteRequestPacket(remoteFileName, mode, options), p => p is TftpOptionAckPacket || IsAck(p, 0));

            var buffer = new byte[TftpDataPacket.BLOCK_SIZE];
            long transferredBytes = 0;
            ushort block = 0;
            while (true)
            {
                // ReadAtLeast with false fills the whole buffer unless the stream ends, so only
                // the last block is short. For example, 1300 bytes go as 512, 512 and 276, and
                // 1024 bytes end with an empty block 3.
                var count = Stream.ReadAtLeast(buffer, buffer.Length, false);
                var sent = ++block;
                // buffer[..count] copies the bytes into a new array, so the buffer can be refilled
                // by the next read.
                Exchange(new TftpDataPacket(sent, buffer[..count]), p => IsAck(p, sent));
                transferredBytes += count;
                OnProgress(transferredBytes, totalBytes);

                if (count < TftpDataPacket.BLOCK_SIZE)
                {
                    return;
                }
            }
        }

        private static bool IsAck(TftpPacket packet, ushort block)
        {
            return packet is TftpAckPacket ack && ack.Block == block;
        }
    }
}
