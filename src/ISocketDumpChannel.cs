/*
 * A set of dumpers looked up by slot, which also receives stage changes and reports whether it is
 * active.
 */
using System;

namespace Ixvotor.Core.Communicate
{
    public interface ISocketDumpChannel : IStageChangeTarget, IDisposable
    {
        bool Active { get; }

        void Attach(ISocketDumper dumper);
        ISocketDumper Get(int slot);
        void DetachAll();
    }
}
