/*
 * Packet-level link to one remote endpoint. Send returns the connection so calls can be chained,
 * and the receive timeout is set in seconds.
 */
using System;
using System.Net;

namespace Ixvotor.Core.Communicate.Tftp
{
    internal interface ITftpConnection : IDisposable
    {
        IPEndPoint RemoteEndPoint { get; }
        int TimeoutSeconds { set; }
        ITftpConnection Send(TftpPacket packet);
        TftpPacket Receive();
    }
}
