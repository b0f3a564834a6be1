/*
 * Each dumper serves one slot and receives every sent and received payload as object, plus stage
 * and sub-stage changes through IStageChangeTarget.
 */
using System;

namespace Ixvotor.Core.Communicate
{
    public interface ISocketDumper : IStageChangeTarget, IDisposable
    {
        int Slot { get; }
        void LogSend(object data);
        void LogRecv(object data);
    }

    public interface IStageChangeTarget
    {
        void StageChanged(CommunicateStage stage);
        void SubStageChanged(CommunicateLoopSubStage subStage);
    }
}
