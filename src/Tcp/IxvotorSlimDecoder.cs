using DotNetty.Codecs;

namespace Ixvotor.Core.Communicate.Tcp
{
    /// <summary>
    /// The reply decoder of TCPClient: the same frames as IxvotorDecoder, with the length field
    /// stripped.
    /// </summary>
    internal sealed class IxvotorSlimDecoder : LengthFieldBasedFrameDecoder
    {
        public IxvotorSlimDecoder(int maxFrameLength, int lengthFieldOffset, int lengthFieldLength, int lengthAdjustment, int initialBytesToStrip)
            : base(maxFrameLength, lengthFieldOffset, lengthFieldLength, lengthAdjustment, initialBytesToStrip)
        {
        }
    }
}
