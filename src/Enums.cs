/*
 * Flag sets that choose which directions and which kinds of data a socket dumper records, plus the
 * stages and loop sub-stages that the dump and statistics code are keyed on.
 */
using System;
using System.ComponentModel;

namespace Ixvotor.Core.Communicate
{
    [Flags]
    public enum SocketDumpMode
    {
        /// <summary>
        /// The zero value, with no direction bit set.
        /// </summary>
        Stats = 0b_0000,
        Send = 0b_0001,
        Recv = 0b_0010,
        /// <summary>
        /// Send and Recv combined.
        /// </summary>
        Duplex = 0b_0011
    }

    [Flags]
    public enum SocketDumpData
    {
        Flow = 0b_0001,
        Pattern = 0b_0010,
        /// <summary>
        /// Flow and Pattern combined.
        /// </summary>
        All = 0b_0011
    }

    [Description]
    public enum CommunicateStage
    {
        Idle,

        [Description("Initialize")]
        Connect,
        Erase,
        LoadNor,
        LoadRam,
        LoadData,

        Prepare,
        Loop,
        Completed,

        Disconnect
    }

    [Description]
    public enum CommunicateLoopSubStage
    {
        None = 0,
        Run,
        End
    }
}
