/*
 * Pipeline handler that passes every inbound and outbound message through unchanged, handing any
 * IByteBuffer to its dumper first. Other message types are forwarded without logging.
 */
using DotNetty.Buffers;
using DotNetty.Codecs;
using DotNetty.Common.Utilities;
using DotNetty.Transport.Channels;
using System.Threading.Tasks;

namespace Ixvotor.Core.Communicate.Dump
{
    public class SocketDumpHandler : ChannelHandlerAdapter
    {
        private readonly ISocketDumper dumper;

        public SocketDumpHandler(ISocketDumper dumper)
        {
            this.dumper = dumper;
        }
        public override void ChannelRead(IChannelHandlerContext ctx, object msg)
        {
            if (msg is IByteBuffer byteBuffer)
            {
                // The buffer is logged before forwarding, since later handlers may consume or
                // release it.
                dumper.LogRecv(byteBuffer);
            }
            ctx.FireChannelRead(msg);
        }
        public override Task WriteAsync(IChannelHandlerContext ctx, object msg)
        {
            if (msg is IByteBuffer byteBuffer)
            {
                // Which bytes are seen here depends on where this handler sits relative to the
                // encoders.
                dumper.LogSend(byteBuffer);
            }
            return ctx.WriteAsync(msg);
        }
    }
}
