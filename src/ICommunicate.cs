/*
 * Contract for a slot's connection to a server: connect and disconnect, blocking sends that return
 * reply bytes, and an event for activity changes. ICommunicateDecorator exposes the wrapped
 * instance when one implementation wraps another.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ixvotor.Core.Communicate
{
    public interface ICommunicate : IDisposable
    {
        event EventHandler<CommunicateActiveChangedEventArgs> CommunicateActiveChanged;

        bool IsMock { get; }
        string Name { get; }
        bool IsConnected { get; }

        int SlotNo { get; }
        string ServerIP { get; }
        int ServerPort { get; }

        void Connect();
        void Disconnect();

        /// <summary>
        /// The nullable return type allows a send to yield no reply.
        /// </summary>
        byte[]? Send(byte[] data);
        byte[]? Send(byte[] data, TimeSpan timeout);
        /// <summary>
        /// The batch form returns a list of byte arrays and takes an optional cancellation token.
        /// </summary>
        List<byte[]> Send(List<byte[]> listByteArray, CancellationToken token = default);
    }

    public interface ICommunicateDecorator
    {
        ICommunicate DecoratedCommunicator { get; }
    }
}
