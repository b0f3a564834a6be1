/*
 * Defines exceptions that carry the slot and the raw bytes for CRC and sequence-number failures.
 * It also defines extension methods that let list-based payloads go through
 * ICommunicate.Send(byte[]).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate
{
    /// <summary>
    /// CRC错误，自动重发
    /// </summary>
    public class CrcErrorException : Exception
    {
        /// <summary>
        /// The message embeds both the slot and the resend limit that was passed in.
        /// </summary>
        public CrcErrorException(int slot, int resendCount) : base(
            $@"Slot {slot} CRC Error Retransmission count > {resendCount}, System error,Please check firmware.")
        {
        }
    }

    /// <summary>
    /// 异常CRC，非即时重发
    /// </summary>
    public class UnexpectedCrcException : Exception
    {
        public int Slot { get; }
        public byte[] CRC { get; }

        public UnexpectedCrcException(int slot, byte[] crc)
            : base($@"Slot {slot} Unexpected CRC received, Data={HexHelper.ByteToHexStr(crc, true)}")
        {
            this.Slot = slot;
            this.CRC = crc;
        }
    }

    /// <summary>
    /// 异常序列号(序列号不一致)，非即时重发
    /// </summary>
    public class UnexpectedSeqNoException : Exception
    {
        public int Slot { get; }
        public uint SendSeqNo { get; }
        public uint RecvSeqNo { get; }
        public byte[] SendBytes { get; }
        public byte[] RecvBytes { get; }

        /// <summary>
        /// Keeps both the sent and received frames so that ToString can show them next to the
        /// mismatched sequence numbers.
        /// </summary>
        public UnexpectedSeqNoException(int slot, uint sendSeqNo, uint recvSeqNo, byte[] sendBytes, byte[] recvBytes)
            : base(
                $@"Slot {slot} Unexpected seq no reply received, Send SeqNo={sendSeqNo}, Recv SeqNo={recvSeqNo}")
        {
            this.Slot = slot;
            this.SendSeqNo = sendSeqNo;
            this.RecvSeqNo = recvSeqNo;
            this.SendBytes = sendBytes;
            this.RecvBytes = recvBytes;
        }

        /// <summary>
        /// The hex of the sent and received data is appended back to back ahead of the base
        /// exception text, with no separator between the pieces.
        /// </summary>
        public override string ToString()
        {
            var errorMessage = new StringBuilder();
            errorMessage.Append("Send Data=" + HexHelper.ByteToHexStr(this.SendBytes, true));
            errorMessage.Append("Recv Data=" + HexHelper.ByteToHexStr(this.RecvBytes, true));
            errorMessage.Append(base.ToString());
            return errorMessage.ToString();
        }
    }

    public static class ICommunicateExtensionMethods
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static byte[] Send(this ICommunicate communicator, List<byte> data)
        {
            return communicator.Send(data.ToArray());
        }

        /// <summary>
        /// Empty entries are skipped and produce no result, so the returned list can be shorter
        /// than the input and its indices may not line up with it. Cancellation is checked only
        /// before each non-empty entry, and the replies gathered so far are returned.
        /// </summary>
        public static List<byte[]> Send(this ICommunicate communicator, List<List<byte>> data,
            CancellationToken token = new CancellationToken())
        {
            var res = new List<byte[]>();
            foreach (var sendData in data)
            {
                if (sendData.Count == 0)
                {
                    continue;
                }

                if (token.IsCancellationRequested)
                {
                    logger.Warn("Send Orders cancelled!");
                    return res;
                }

                var result = Send(communicator, sendData);
                res.Add(result);
            }

            return res;
        }
    }
}
