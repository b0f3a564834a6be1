/*
 * Serves either one loopback TCP listener or one UDP socket on a free port. It parses each request
 * with DeviceLink and writes back whatever the script returns. Each accepted TCP connection gets
 * its own thread from DeviceServer.Run, while UDP runs a single receive loop. The counters rise
 * through Interlocked because connection threads and the test touch them concurrently. Dispose
 * closes the socket, and the resulting socket error ends the accept or receive loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DeviceStandIn;

namespace Ixvotor.Core.Communicate.Tests
{
    /// <summary>
    /// A peer on 127.0.0.1 that misbehaves on purpose: each request frame is answered with the
    /// bytes its script returns for (sequence number, command, request count), or not at all for
    /// null.
    /// </summary>
    internal sealed class ScriptedPeer : IDisposable
    {
        private readonly Func<uint, byte[], int, byte[]> _Script;
        private readonly TcpListener _Listener;
        private readonly Socket _Udp;
        /// <summary>
        /// Counts request frames across all connections; the script is handed the new value,
        /// starting at 1.
        /// </summary>
        private int _Requests;
        /// <summary>
        /// Lets a test see whether the client reconnected.
        /// </summary>
        private int _Connections;

        public int Port { get; }
        public int Requests => _Requests;
        public int Connections => _Connections;

        public ScriptedPeer(bool tcp, Func<uint, byte[], int, byte[]> script)
        {
            _Script = script;
            // Only one of the listener and the UDP socket is created, and the other stays null,
            // which Dispose allows for.
            if (tcp)
            {
                _Listener = new TcpListener(IPAddress.Loopback, 0);
                _Listener.Start();
                Port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
                DeviceServer.Run(ServeTcp);
            }
            else
            {
                _Udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _Udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                Port = ((IPEndPoint)_Udp.LocalEndPoint).Port;
                DeviceServer.Run(ServeUdp);
            }
        }

        private byte[] Answer(byte[] frame)
        {
            var (seq, command, _, _) = DeviceLink.ParseRequest(frame);
            // The count rises before the script runs, so the script sees 1 for the first request.
            return _Script(seq, command, Interlocked.Increment(ref _Requests));
        }

        private void ServeTcp()
        {
            while (true)
            {
                var client = _Listener.AcceptTcpClient();
                Interlocked.Increment(ref _Connections);
                DeviceServer.Run(() =>
                {
                    using var stream = client.GetStream();
                    while (true)
                    {
                        var reply = Answer(DeviceLink.ReadRequest(stream));
                        // A null reply sends nothing, which leaves the client to time out.
                        if (reply != null)
                        {
                            stream.Write(reply);
                        }
                    }
                });
            }
        }

        private void ServeUdp()
        {
            var buffer = new byte[65536];
            while (true)
            {
                // A fresh endpoint on each pass lets ReceiveFrom fill in the sender to reply to.
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                _Udp.ReceiveFrom(buffer, ref remote);
                var reply = Answer(buffer);
                if (reply != null)
                {
                    _Udp.SendTo(reply, remote);
                }
            }
        }

        public void Dispose()
        {
            _Listener?.Stop();
            _Udp?.Dispose();
        }
    }
}
