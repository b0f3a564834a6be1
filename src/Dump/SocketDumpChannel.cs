/*
 * Keeps at most one socket dumper per slot number in a concurrent dictionary and passes stage and
 * sub-stage notifications to every attached dumper in parallel. Attach replaces and disposes an
 * older dumper on the same slot, and Get looks one up. DetachAll and Dispose dispose the attached
 * dumpers and empty the map.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using static DotNetty.Common.Utilities.TaskEx;

namespace Ixvotor.Core.Communicate.Dump
{
    using ConcurrentDictionaryBySlot = ConcurrentDictionary<int, ISocketDumper>;

    public class SocketDumpChannel : ISocketDumpChannel
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly ConcurrentDictionaryBySlot _DumperBySlotDictionary;
        public SocketDumpChannel()
        {
            _DumperBySlotDictionary = new ConcurrentDictionaryBySlot();
        }
        /// <summary>
        /// True while at least one dumper is attached.
        /// </summary>
        public bool Active => _DumperBySlotDictionary.Any();
        public void DetachAll()
        {
            // Each dumper still in the map is disposed first, and Clear then removes them.
            All(dumper => dumper.Dispose());
            _DumperBySlotDictionary.Clear();
        }
        public void Attach(ISocketDumper dumper)
        {
            // A second dumper for the same slot replaces the first, which is disposed.
            _DumperBySlotDictionary.AddOrUpdate(dumper.Slot, dumper, (k, o) =>
            {
                // Re-attaching the very same instance keeps it and does not dispose it.
                if (o != dumper)
                {
                    o.Dispose();
                }
                return dumper;
            });
        }
        public void StageChanged(CommunicateStage stage)
        {
            All(dumper => dumper.StageChanged(stage));
        }
        public void SubStageChanged(CommunicateLoopSubStage subStage)
        {
            All(dumper => dumper.SubStageChanged(subStage));
        }
        private void All(Action<ISocketDumper> action)
        {
            try
            {
                // This runs on thread-pool threads and blocks until all iterations end, so dumper
                // code must tolerate concurrent calls across slots. A throwing dumper is logged
                // here and not rethrown, and iterations not yet started may be skipped.
                Parallel.ForEach(_DumperBySlotDictionary.Values, v =>
                {
                    action.Invoke(v);
                });
            }
            catch (System.Exception e)
            {
                logger.Error(e.Unwrap(), "Error");
            }
        }
        /// <summary>
        /// Returns null when no dumper is attached for the slot.
        /// </summary>
        public ISocketDumper Get(int slot)
        {
            if (_DumperBySlotDictionary.TryGetValue(slot, out var dumper))
            {
                return dumper;
            }
            return null;
        }
        public void Dispose()
        {
            DetachAll();
        }
    }
}
