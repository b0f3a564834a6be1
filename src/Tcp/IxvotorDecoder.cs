using DotNetty.Codecs;

namespace Ixvotor.Core.Communicate.Tcp
{
    /// <summary>
    /// Splits the device's frames [length][sequence number][length bytes] by their length field.
    /// </summary>
    public class IxvotorDecoder : LengthFieldBasedFrameDecoder
    {
        public IxvotorDecoder(int maxFrameLength, int lengthFieldOffset, int lengthFieldLength, int lengthAdjustment, int initialBytesToStrip)
            : base(maxFrameLength, lengthFieldOffset, lengthFieldLength, lengthAdjustment, initialBytesToStrip)
        {
        }
    }
}
