/*
 * Decides whether a command can be skipped instead of resent after a communication break. At
 * construction it loads the resend headers once from IxvotorCommmands.Resolve into a set, and
 * CanSkip then compares each command's first two bytes against that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvotor.Core.Communicate
{
    /// <summary>
    /// 命令重发过滤器，过滤需要重发的命令，其他重发命令不重发
    /// 控制器中断后，重发命令可能会导致重复操作，因此需要过滤重发命令
    /// PC与控制器通讯中断一般原因：
    /// 1、通讯线缆接触不良
    /// 2、与控制器相连的电脑虚拟内存不足
    /// 因此，只添加了当前常用的命令头，其他命令根据具体情况添加
    /// 当前命令列表配置文件：程序配置目录/NeedResendCommmands.csv
    /// </summary>
    internal class CommandResendFilter
    {
        private HashSet<ushort> _NeedResendCommandHeaders;

        public CommandResendFilter()
        {
            // The headers and the commands both go through BitConverter.ToUInt16, so a match works
            // on either byte order, and a header listed twice is kept once.
            _NeedResendCommandHeaders = IxvotorCommmands.Resolve()
                .Select(t => BitConverter.ToUInt16(t, 0))
                .ToHashSet();
        }

        public bool CanSkip(byte[] command)
        {
            // A command shorter than two bytes, or an empty header set (for example from an empty
            // CSV file), makes every such command skippable.
            if (command.Length < IxvotorCommmands.COMMAND_HEADER_LENGTH ||
                !_NeedResendCommandHeaders.Any())
            {
                return true;
            }

            var needResendCommand = BitConverter.ToUInt16(command, 0);
            // For example, with the default list, a command starting 0x0E 0x03 is found in the
            // set, so CanSkip returns false and the command is resent.
            return !_NeedResendCommandHeaders.Contains(needResendCommand);
        }
    }
}
