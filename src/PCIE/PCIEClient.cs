/*
 * Adapts one test board in a given slot to the ICommunicate interface. Connect and Disconnect call
 * the board's Start and Stop, and Send calls SendAndReadReply. Any false result becomes a
 * TestBoardException carrying the board's error text, while Dispose disconnects but only logs
 * failures.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixvotor.Core.Communicate.PCIE
{
    public class PCIEClient : ICommunicate, IDisposable
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        private readonly int _slotNo;
        private readonly IxvotorTestBoard _board;

        public bool IsMock => false;
        /// <summary>
        /// For slot 3 with HardVer 2 and SoftVer 5 this gives "PCIE:3 H:2 S:5".
        /// </summary>
        public string Name => $"PCIE:{_slotNo} H:{_board.HardVer} S:{_board.SoftVer}";
        public bool IsConnected => _board.Connected;
        public int SlotNo => _slotNo;
        /// <summary>
        /// No network endpoint applies, so an empty address and port 0 are reported.
        /// </summary>
        public string ServerIP => "";
        public int ServerPort => 0;
        public event EventHandler<CommunicateActiveChangedEventArgs> CommunicateActiveChanged;

        public PCIEClient(int slotNo, IxvotorTestBoard board)
        {
            _slotNo = slotNo;
            _board = board;
        }

        public void Connect()
        {
            var err_msg = string.Empty;
            if (!_board.Start(ref err_msg))
            {
                throw new TestBoardException("Start PCIE board failed: " + err_msg);
            }
        }
        public void Disconnect()
        {
            var err_msg = string.Empty;
            if (!_board.Stop(ref err_msg))
            {
                throw new TestBoardException("Stop PCIE board failed: " + err_msg);
            }
        }

        public void Dispose()
        {
            try
            {
                Disconnect();
            }
            catch (Exception e)
            {
                // The exception is swallowed so disposal never throws.
                logger.Error(e, "Dispose error");
            }
        }

        public byte[] Send(byte[] data)
        {
            // Starts as an empty array, so a board that reports success without setting reply
            // yields an empty array rather than null.
            byte[] reply = new byte[0];
            var err_msg = string.Empty;
            if (!_board.SendAndReadReply(data, ref reply, ref err_msg))
            {
                throw new TestBoardException("SendAndReadReply PCIE board failed: " + err_msg);
            }

            return reply;
        }
        public byte[] Send(byte[] data, TimeSpan timeout)
        {
            return Send(data);
        }
        public List<byte[]> Send(List<byte[]> listByteArray, CancellationToken token = default)
        {
            var ret = new List<byte[]>();
            foreach (var cmd in listByteArray)
            {
                // Checked before each command. A cancellation returns the replies gathered so far,
                // while a failing command throws and those replies are lost.
                if (token.IsCancellationRequested)
                {
                    logger.Warn("Send Orders cancelled!");
                    return ret;
                }

                var rsp = Send(cmd);
                ret.Add(rsp);
            }
            return ret;
        }
    }
}
