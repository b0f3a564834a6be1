/*
 * Models a PCIe card holding a node id, a connection flag, version strings, a send timeout and its
 * test boards. Its virtual operations report success as a bool and failure text through a ref
 * string; the base versions return true and change none of their arguments.
 */
namespace Ixvotor.Core.Communicate.PCIE
{
    using System.Collections.Generic;

    public class IxvotorPCIECard
    {
        public int NodeID { get; set; }
        public bool Connected { get; set; }
        public string HardVer { get; set; }
        public string SoftVer { get; set; }
        public int SendTimeout { get; set; }
        /// <summary>
        /// Not initialised here, so it is null until a caller assigns a list.
        /// </summary>
        public List<IxvotorTestBoard> Boards { get; set; }

        public virtual bool Open(ref string err_msg)
        {
            // Not implemented
            return true;
        }
        public virtual bool Close(ref string err_msg)
        {
            // Not implemented
            return true;
        }
        /// <summary>
        /// Passing boards by ref lets an override replace the caller's list outright.
        /// </summary>
        public virtual bool SearchBoards(ref List<IxvotorTestBoard> boards, ref string err_msg)
        {
            // Not implemented
            return true;
        }
        public virtual bool SendBroadSync(List<IxvotorTestBoard> boards, byte[] cmd, ref string err_msg)
        {
            // Not implemented
            return true;
        }
        /// <summary>
        /// The replys list comes from the caller, so an override can fill it in place.
        /// </summary>
        public virtual bool SendAndReadReplySync(List<IxvotorTestBoard> boards, byte[] cmd, List<byte[]> replys, ref string err_msg)
        {
            // Not implemented
            return true;
        }

        private bool WriteCtrlRegister(int reg_offset, uint reg_value)
        {
            return false;
        }
        private bool ReadCtrlRegister(int reg_offset, ref uint reg_value)
        {
            return false;
        }
        private bool WriteRegister(int reg_offset, uint reg_value)
        {
            return false;
        }
        private bool ReadRegister(int reg_offset, ref uint reg_value)
        {
            return false;
        }
        private bool WriteMem(int mem_offset, byte[] mem_data)
        {
            return false;
        }
        private bool ReadMem(int mem_offset, ref byte[] mem_data)
        {
            return false;
        }
    }
}
