/*
 * Base for socket dumpers that decides what gets logged and leaves how to subclasses. The
 * constructor turns the mode flags into send and receive switches, and the data flags into the set
 * of stages during which traffic is logged. StageChanged records the current stage. LogSend and
 * LogRecv drop data unless both the direction and that stage are enabled, then route byte buffers
 * and byte arrays to the matching abstract hook.
 */
using DotNetty.Buffers;
using System;
using System.Collections.Generic;

namespace Ixvotor.Core.Communicate.Dump
{
    public abstract class SocketDumperBase : ISocketDumper
    {
        protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public int Slot { get; }
        protected SocketDumpMode Mode { get; }
        protected SocketDumpData Data { get; }
        protected bool IsSupportSend { get; }
        protected bool IsSupportRecv { get; }
        protected HashSet<CommunicateStage> SupportStageSet { get; }
        /// <summary>
        /// Holds the enum's default value until the first StageChanged call.
        /// </summary>
        protected CommunicateStage CurrentStage { get; private set; }

        protected bool IsCurrentStageSupport
        {
            get
            {
                return SupportStageSet.Contains(CurrentStage);
            }
        }

        public SocketDumperBase(int slot, SocketDumpMode mode, SocketDumpData data)
        {
            Slot = slot;
            Mode = mode;
            Data = data;
            IsSupportSend = IsSupport(mode, SocketDumpMode.Send);
            IsSupportRecv = IsSupport(mode, SocketDumpMode.Recv);
            SupportStageSet = GetSupportStageSet(data);
        }
        /// <summary>
        /// Flow adds the four connection stages and Pattern the four loading stages, and Idle is
        /// always included. For example, data = Flow gives five stages, Flow | Pattern gives nine,
        /// and neither flag gives just Idle.
        /// </summary>
        private static HashSet<CommunicateStage> GetSupportStageSet(SocketDumpData data)
        {
            var ret = new HashSet<CommunicateStage>();
            if((data & SocketDumpData.Flow) == SocketDumpData.Flow)
            {
                ret.Add(CommunicateStage.Connect);
                ret.Add(CommunicateStage.Prepare);
                ret.Add(CommunicateStage.Loop);
                ret.Add(CommunicateStage.Disconnect);
            }
            if ((data & SocketDumpData.Pattern) == SocketDumpData.Pattern)
            {
                ret.Add(CommunicateStage.Erase);
                ret.Add(CommunicateStage.LoadNor);
                ret.Add(CommunicateStage.LoadRam);
                ret.Add(CommunicateStage.LoadData);
            }
            ret.Add(CommunicateStage.Idle);
            return ret;
        }
        protected virtual void StageChangedHandler()
        {

        }
        public void StageChanged(CommunicateStage stage)
        {
            // The stage is stored even when unsupported, so LogSend and LogRecv stop logging
            // during it; only supported stages reach StageChangedHandler.
            CurrentStage = stage;
            if (IsCurrentStageSupport)
            {
                StageChangedHandler();
            }
            return;
        }

        public virtual void SubStageChanged(CommunicateLoopSubStage subStage)
        {
            return;
        }

        public void LogSend(object data)
        {
            if (!IsSupportSend || !IsCurrentStageSupport)
            {
                return;
            }
            // Any other payload type is ignored without a log entry.
            if(data is IByteBuffer buffer)
            {
                LogSendByteBuffer(buffer);
            }
            else if (data is byte[] bytes)
            {
                LogSendBytes(bytes);
            }
        }
        public void LogRecv(object data)
        {
            if (!IsSupportRecv || !IsCurrentStageSupport)
            {
                return;
            }
            if (data is IByteBuffer buffer)
            {
                LogRecvByteBuffer(buffer);
            }
            else if (data is byte[] bytes)
            {
                LogRecvBytes(bytes);
            }
        }
        protected static bool IsSupport(SocketDumpMode mode, SocketDumpMode target)
        {
            // True only when every bit of target is set in mode, so a mode holding both Send and
            // Recv enables both directions.
            return (mode & target) == target;
        }
        protected abstract void LogSendBytes(byte[] data);
        protected abstract void LogRecvBytes(byte[] data);
        protected abstract void LogSendByteBuffer(IByteBuffer buffer);
        protected abstract void LogRecvByteBuffer(IByteBuffer buffer);
        public abstract void Dispose();
    }
}
