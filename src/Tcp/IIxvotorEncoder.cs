/*
 * A DotNetty channel handler whose sequence number can be both read and set.
 */
using DotNetty.Transport.Channels;

namespace Ixvotor.Core.Communicate.Tcp
{
    internal interface IIxvotorEncoder : IChannelHandler
    {
        uint SeqNo { get; set; }
    }
}
