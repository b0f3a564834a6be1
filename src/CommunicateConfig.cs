using System;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate
{
    /// <summary>
    /// Link settings for one slot. The constructor fills the defaults, a 500 ms send timeout and a
    /// 1000 ms receive timeout, with no retries and no reconnect.
    /// </summary>
    public class CommunicateConfig
    {
        private const string DEFAULT_LOCAL_IP = "0.0.0.0";
        private const ushort DEFAULT_LOCAL_PORT = 0;

        public string Name { get; set; }

        public int SlotNo { get; set; }

        public string RemoteIp { get; set; }

        public int RemotePort { get; set; }

        public string LocalIp { get; set; }

        public int LocalPort { get; set; }

        public TimeSpan SendTimeout { get; set; }

        public TimeSpan ReceiveTimeout { get; set; }

        /// <summary>
        /// When it is not null, the original communicate data interacted with the device will be exported to the file.
        /// </summary>
        public ISocketDumper SocketDumper { get; set; }

        /// <summary>
        /// Crc58 error resend count.
        /// </summary>
        public int CrcErrorResendCount { get; set; }

        /// <summary>
        /// Timeout resend.
        /// </summary>
        public int TimeoutRetransmissionRetry { get; set; }

        /// <summary>
        /// Timeout reconnect.
        /// </summary>
        public bool TimeoutReconnect { get; set; }

        /// <summary>
        /// reconnect delay(ms)
        /// </summary>
        public int TimeoutReconnectDelay { get; set; }

        ///<summary>
        ///resend next pkt when 30min time up
        ///</summary>
        public bool ResendNextPkt { get; set; }

        /// <summary>
        /// CRC verification control for UDP protocol
        /// </summary>
        public bool UDPCrcCheck { get; set; }

        public CommunicateConfig()
        {
            LocalIp = DEFAULT_LOCAL_IP;
            LocalPort = DEFAULT_LOCAL_PORT;
            SendTimeout = TimeSpan.FromMilliseconds(500);
            ReceiveTimeout = TimeSpan.FromMilliseconds(1000);
            CrcErrorResendCount = 0;
            TimeoutRetransmissionRetry = 0;
            TimeoutReconnect = false;
            TimeoutReconnectDelay = 100;
            ResendNextPkt = false;
            SocketDumper = null;
        }

        private static readonly RangeInt SOCKET_PORT_RANGE = new RangeInt
        {
            Min = 0,
            Max = 65535
        };

        /// <summary>
        /// Adds an offset to a base port. It returns 0 when the base is 0 or out of range, or when
        /// the sum leaves 0..65535. For example, 5000 plus 3 gives 5003, and 65535 plus 1 gives 0.
        /// </summary>
        public static int CalcLocalPort(int port, int offset)
        {
            if (port == 0 || !SOCKET_PORT_RANGE.IsInRange(port))
            {
                return 0;
            }

            port += offset;
            port = SOCKET_PORT_RANGE.IsInRange(port) ? port : 0;
            return port;
        }
    }
}
