// Stand-in for a PCIe test board: the card and its driver can't be had here. It answers as the
// board's firmware frames replies, through a DeviceLink.
using Ixvotor.Core.Communicate.PCIE;

namespace DeviceStandIn
{
    public class StandInTestBoard : IxvotorTestBoard
    {
        private readonly DeviceLink _Link = new DeviceLink();
        private uint _SeqNo;

        public override bool Start(ref string err_msg)
        {
            Connected = true;
            return true;
        }

        public override bool Stop(ref string err_msg)
        {
            Connected = false;
            return true;
        }

        public override bool SendAndReadReply(byte[] cmd, ref byte[] reply, ref string err_msg)
        {
            if (!Connected)
            {
                err_msg = "board is not started";
                return false;
            }

            reply = _Link.Answer(cmd, ++_SeqNo);
            return true;
        }
    }
}
