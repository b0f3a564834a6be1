/*
 * Write-request counterpart of the read request: OpCode is fixed to WRQ, and both constructors
 * hand their arguments unchanged to TftpRequestPacket.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace Ixvotor.Core.Communicate.Tftp
{
    internal sealed class TftpWriteRequestPacket : TftpRequestPacket
    {
        public override TftpOpCode OpCode => TftpOpCode.WRQ;

        public TftpWriteRequestPacket(string fileName, TftpTransferMode mode, Dictionary<string, string> options) : base (fileName, mode, options)
        {

        }

        public TftpWriteRequestPacket() : base()
        {

        }
    }
}
