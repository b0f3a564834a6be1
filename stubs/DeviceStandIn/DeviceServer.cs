// Stand-in for the test controller board: no board can be had here. It listens on 127.0.0.1 for
// the library's TCP and UDP links and answers each request through a DeviceLink of its own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceStandIn
{
    public sealed class DeviceServer : IDisposable
    {
        private readonly TcpListener _Listener;
        private readonly Socket _Udp;
        private readonly ConcurrentDictionary<EndPoint, DeviceLink> _UdpLinks = new ConcurrentDictionary<EndPoint, DeviceLink>();
        private readonly List<TcpClient> _TcpLinks = new List<TcpClient>();

        public int TcpPort => ((IPEndPoint)_Listener.LocalEndpoint).Port;

        public int UdpPort => ((IPEndPoint)_Udp.LocalEndPoint).Port;

        /// <summary>
        /// Port 0 takes a free port.
        /// </summary>
        public DeviceServer(int tcpPort = 0, int udpPort = 0)
        {
            _Listener = new TcpListener(IPAddress.Loopback, tcpPort);
            _Listener.Start();
            _Udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _Udp.Bind(new IPEndPoint(IPAddress.Loopback, udpPort));
            Run(AcceptLoop);
            Run(UdpLoop);
        }

        /// <summary>
        /// Each loop has a thread of its own, as a board would, so that a caller blocking the
        /// thread pool never delays an answer.
        /// </summary>
        public static void Run(Action loop)
        {
            new Thread(() =>
            {
                try
                {
                    loop();
                }
                catch (Exception e) when (e is SocketException || e is IOException || e is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                var client = _Listener.AcceptTcpClient();
                lock (_TcpLinks)
                {
                    _TcpLinks.Add(client);
                }
                Run(() => ServeTcp(client));
            }
        }

        private static void ServeTcp(TcpClient client)
        {
            var link = new DeviceLink();
            using var stream = client.GetStream();
            while (true)
            {
                var (seq, command, crcOk, _) = DeviceLink.ParseRequest(DeviceLink.ReadRequest(stream));
                var reply = crcOk ? link.Answer(command, seq) : Array.Empty<byte>();
                stream.Write(DeviceLink.TcpReply(seq, crcOk, reply));
            }
        }

        private void UdpLoop()
        {
            var buffer = new byte[65536];
            while (true)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                var count = _Udp.ReceiveFrom(buffer, ref remote);
                var (seq, command, crcOk, crc) = DeviceLink.ParseRequest(buffer.AsSpan(0, count).ToArray());
                var link = _UdpLinks.GetOrAdd(remote, _ => new DeviceLink());
                var reply = crcOk ? link.Answer(command, seq) : Array.Empty<byte>();
                _Udp.SendTo(DeviceLink.UdpReply(seq, crcOk, reply, crc), remote);
            }
        }

        public void Dispose()
        {
            _Listener.Stop();
            _Udp.Dispose();
            lock (_TcpLinks)
            {
                _TcpLinks.ForEach(t => t.Dispose());
            }
        }
    }
}
