using System;
using System.Net;
using System.Net.Sockets;

namespace Ixvotor.Core.Communicate.Tftp
{
    /// <summary>
    /// One UDP socket to a TFTP server. The server answers a request from a port of its own (its
    /// transfer id); RemoteEndPoint follows it after the first answer, and packets from any other
    /// sender are passed over.
    /// </summary>
    internal sealed class TftpConnection : ITftpConnection
    {
        private readonly Socket _Socket;
        private readonly byte[] _Buffer = new byte[65536];
        private readonly IPAddress _AnyAddress;
        private bool _TransferIdKnown;

        public IPEndPoint RemoteEndPoint { get; private set; }

        public int TimeoutSeconds
        {
            set => _Socket.ReceiveTimeout = value * 1000;
        }

        public TftpConnection(IPEndPoint server)
        {
            RemoteEndPoint = server;
            _AnyAddress = server.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
            _Socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _Socket.Bind(new IPEndPoint(_AnyAddress, 0));
        }

        public ITftpConnection Send(TftpPacket packet)
        {
            _Socket.SendTo(packet.GetBytes(), RemoteEndPoint);
            return this;
        }

        /// <summary>
        /// Throws TimeoutException when nothing comes within TimeoutSeconds.
        /// </summary>
        public TftpPacket Receive()
        {
            while (true)
            {
                EndPoint sender = new IPEndPoint(_AnyAddress, 0);
                int count;
                try
                {
                    count = _Socket.ReceiveFrom(_Buffer, ref sender);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    throw new TimeoutException($"No TFTP answer from {RemoteEndPoint}", ex);
                }

                if (!_TransferIdKnown)
                {
                    RemoteEndPoint = (IPEndPoint)sender;
                    _TransferIdKnown = true;
                }
                else if (!sender.Equals(RemoteEndPoint))
                {
                    continue;
                }

                return TftpPacket.Parse(_Buffer, count);
            }
        }

        public void Dispose()
        {
            _Socket.Dispose();
        }
    }
}
