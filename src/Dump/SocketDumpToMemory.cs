/*
 * Keeps every logged send and receive payload in one in-memory list, in arrival order, with
 * nothing recording its direction. IByteBuffer payloads are first copied into new arrays; byte
 * arrays are stored as given. ReadCache hands back the live list, and Dispose empties it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DotNetty.Buffers;

namespace Ixvotor.Core.Communicate.Dump
{
    public sealed class SocketDumpToMemory : SocketDumperBase
    {
        private readonly LinkedList<byte[]> _commandCache = new LinkedList<byte[]>();
        public SocketDumpToMemory(int slot, SocketDumpMode mode = SocketDumpMode.Duplex, SocketDumpData data = SocketDumpData.All) : base(slot, mode, data) { }

        public LinkedList<byte[]> ReadCache()
        {
            // Returns the live list, not a copy, so later logging keeps adding to what the caller
            // holds.
            return _commandCache;
        }

        protected override void LogSendBytes(byte[] data)
        {
            // Stores the caller's array reference without copying it, so later changes to that
            // array show up in the cache.
            _commandCache.AddLast(data);
        }

        protected override void LogRecvBytes(byte[] data)
        {
            _commandCache.AddLast(data);
        }

        /// <summary>
        /// The copy lets the cached bytes outlive the buffer, and the buffer's reader index is left
        /// where it was.
        /// </summary>
        private byte[] ReadFromByteBuffer(IByteBuffer buffer)
        {
            var data = new byte[buffer.ReadableBytes];
            // Copies the readable bytes without moving the reader index.
            buffer.GetBytes(buffer.ReaderIndex, data);

            return data;
        }
        protected override void LogSendByteBuffer(IByteBuffer buffer)
        {
            var data = ReadFromByteBuffer(buffer);
            LogSendBytes(data);
        }

        protected override void LogRecvByteBuffer(IByteBuffer buffer)
        {
            var data = ReadFromByteBuffer(buffer);
            LogRecvBytes(data);
        }

        public override void Dispose()
        {
            _commandCache.Clear();
        }
    }
}
