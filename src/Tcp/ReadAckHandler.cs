/*
 * Turns DotNetty's push-style inbound events into blocking reads for a request-reply caller. Each
 * inbound message or caught exception is put on a queue, and the semaphore is released once per
 * item. Receive waits on that semaphore for up to a timeout and then takes the oldest item. It
 * returns byte buffers and rethrows exceptions on the caller's thread. Disconnect and inactive
 * events report false through the supplied callback, and Dispose releases any buffers still
 * queued.
 */
using DotNetty.Buffers;
using DotNetty.Common.Utilities;
using DotNetty.Transport.Channels;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvotor.Core.Communicate.Tcp
{
    sealed class ReadAckHandler: ChannelHandlerAdapter, IDisposable
    {
        private readonly Action<bool> activeCallback;
        private readonly TimeSpan defaultReadTimeout;
        /// <summary>
        /// Starts at zero, and its count tracks the queued items that no Receive has claimed yet.
        /// </summary>
        private readonly SemaphoreSlim semaphore;
        private readonly ConcurrentQueue<object> queue;
        public ReadAckHandler(TimeSpan defaultReadTimeout, Action<bool> activeCallback)
        {
            // A zero or negative default becomes one second, so Receive never waits with a
            // non-positive limit.
            this.defaultReadTimeout = defaultReadTimeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : defaultReadTimeout;
            this.activeCallback = activeCallback;
            this.semaphore = new SemaphoreSlim(0);
            this.queue = new ConcurrentQueue<object>();
        }

        public override void ChannelRead(IChannelHandlerContext context, object message)
        {
            // The item is enqueued before the release, so a waiter woken by Release finds it in
            // the queue.
            this.queue.Enqueue(message);
            this.semaphore.Release();
        }


        /// <inheritdoc />
        public override Task DisconnectAsync(IChannelHandlerContext context)
        {
            this.activeCallback?.Invoke(false);
            return base.DisconnectAsync(context);
        }

        /// <inheritdoc />
        public override void ChannelInactive(IChannelHandlerContext context)
        {
            base.ChannelInactive(context);
            this.activeCallback?.Invoke(false);
        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception ex)
        {
            // The exception is not passed down the pipeline. It is queued in order with frames, so
            // the next Receive throws it.
            this.queue.Enqueue(ex);
            this.semaphore.Release();
        }

        /// <summary>
        /// The caller must release the returned buffer. A queued exception is rethrown here. If
        /// the wait times out, a TimeoutException is thrown.
        /// </summary>
        public IByteBuffer Receive(TimeSpan timeout = default)
        {
            // An omitted timeout is default(TimeSpan), which is zero, so it falls back to the
            // handler's default.
            TimeSpan timeLimit = timeout <= TimeSpan.Zero ? this.defaultReadTimeout : timeout;

            //阻塞指定超时时间，在收到通知或超时自动恢复
            // A frame queued after the wait timed out keeps its count for the next Receive.
            if (this.semaphore.Wait(timeLimit) && this.queue.TryDequeue(out object obj))
            {
                if (obj is IByteBuffer byteBuffer)
                {
                    return byteBuffer;
                }

                if (obj is Exception ex)
                {
                    throw ex;
                }

                // Only buffers and exceptions are expected, so any other decoded type is reported
                // by its type name.
                throw new NotSupportedException(obj.GetType().ToString());
            }
            throw new TimeoutException("Receive timeout");
        }

        public void Dispose()
        {
            // Enumerating does not empty the queue; it only releases the buffers it holds.
            foreach (var item in this.queue)
            {
                if (item is IByteBuffer byteBuffer)
                {
                    ReferenceCountUtil.SafeRelease(byteBuffer);
                }
            }
            this.semaphore.Release();
            this.semaphore.Dispose();
        }
    }
}
