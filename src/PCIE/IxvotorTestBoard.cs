/*
 * Describes one test board through its versions, connection flag and HeatBeatTime, with virtual
 * start, stop and send operations that report success as a bool and failure text through a ref
 * string. The base versions return true and leave every ref argument unchanged.
 */
namespace Ixvotor.Core.Communicate.PCIE
{
    public class IxvotorTestBoard
    {
        public int SoftVer { get; set; }
        public int HardVer { get; set; }
        public bool Connected { get; set; }
        public int HeatBeatTime { get; set; }
        public virtual bool Start(ref string err_msg)
        {
            // Not implemented
            return true;
        }
        public virtual bool Stop(ref string err_msg)
        {
            // Not implemented
            return true;
        }
        public virtual bool Send(byte[] cmd, ref string err_msg)
        {
            // Not implemented
            return true;
        }
        public virtual bool SendAndReadReply(byte[] cmd, ref byte[] reply, ref string err_msg)
        {
            // Not implemented
            return true;
        }
    }
}
