/*
 * Wraps a packet-to-packet function in a retry loop: Execute passes Parameter to CommandAction
 * and, when that call throws, calls it again until the attempt count reaches
 * CommandCode.Retransmit.
 */
using System;
using NLog;

// ReSharper disable once CheckNamespace
namespace Ixvotor.Core.Communicate.Tftp
{
    internal class TftpCommand
    {
        public TftpPacket Parameter { get; set; }

        public Func<TftpPacket, TftpPacket> CommandAction { get; set; }

        public TftpCommandCode CommandCode
        {
            get; set;
        }

        public TftpCommand()
        {
        }

        public TftpPacket Execute()
        {
            int currentCounter = 0;
            TftpPacket result;

            while (true)
            {
                currentCounter++;

                try
                {
                    result = CommandAction.Invoke( Parameter );
                }
                catch (Exception)
                {
                    //如果没有重传，直接抛出异常
                    if (currentCounter >= CommandCode.Retransmit)
                    {
                        throw;
                    }

                    continue;
                }

                break;
            }
            
            return result;
        }
    }
}
