/*
 * Read-request packet type: it only fixes OpCode to RRQ, and both constructors pass file name,
 * transfer mode and options, or nothing, straight to TftpRequestPacket.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Ixvotor.Core.Communicate.Tftp
{
    internal sealed class TftpReadRequestPacket : TftpRequestPacket
    {
        public override TftpOpCode OpCode => TftpOpCode.RRQ;   
       
        public TftpReadRequestPacket(string fileName, TftpTransferMode mode, Dictionary<string, string> options) : base (fileName, mode, options)
        {
           
        }

        public TftpReadRequestPacket() : base()
        {
           
        }
    }
}
