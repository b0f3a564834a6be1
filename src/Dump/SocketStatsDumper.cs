/*
 * Times socket traffic for each communication stage and for the Run loop sub-stage, then writes a
 * table of the totals to a text file when the Completed stage arrives. Every stage and sub-stage
 * value gets its own Statistics record, built up front. A stage change stops the old stage's
 * stopwatch and starts the new one. Each LogSend starts a round-trip timer that the next LogRecv
 * stops, so sends and receives are expected to alternate. Writing the report resets the records it
 * includes, and Idle, Completed, None and End are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate.Dump
{
    public sealed class SocketStatsDumper : ISocketDumper
    {
        /// <summary>
        /// Accumulates two kinds of time. One is the total time spent in a stage; the other is
        /// round-trip timing with a count, minimum, maximum and sum.
        /// </summary>
        private class Statistics
        {
            /// <summary>
            /// Elapsed values are kept in TimeSpan ticks, whatever the Stopwatch frequency.
            /// </summary>
            private long _StatgeTimestamp;
            private long _StageTotalElapsed;

            /// <summary>
            /// These hold raw Stopwatch timestamps. Only the differences from GetElapsedTime, which
            /// are TimeSpan ticks, are added up.
            /// </summary>
            private long _SocketTimestamp;
            private long _SocketMinElapsed;
            private long _SocketMaxElapsed;
            private long _SocketTotalElapsed;
            private long _SocketPackages;

            public string? DisplayName { get; }

            public TimeSpan Stage => new TimeSpan(_StageTotalElapsed);
            public TimeSpan Socket => new TimeSpan(_SocketTotalElapsed);
            /// <summary>
            /// Min and max start at the long extremes as "no sample" markers, so they read as zero
            /// until a round trip has been stopped.
            /// </summary>
            public TimeSpan Max => _SocketMaxElapsed == long.MinValue ? default : new TimeSpan(_SocketMaxElapsed);
            public TimeSpan Min => _SocketMinElapsed == long.MaxValue ? default : new TimeSpan(_SocketMinElapsed);
            /// <summary>
            /// Uses integer division of the tick sum by the count. For example, 3 round trips
            /// totalling 10,000 ticks give 3,333 ticks, about 0.333 ms.
            /// </summary>
            public TimeSpan Avg => _SocketPackages == 0 ? default : new TimeSpan(_SocketTotalElapsed / _SocketPackages);
            public long Packages => _SocketPackages;

            public Statistics(string stage)
            {
                DisplayName = stage;
                Reset();
            }

            public void StartStageStopwatch()
            {
                _StatgeTimestamp = Stopwatch.GetTimestamp();
            }

            public void StopStageStopwatch()
            {
                // Adds to the running total, so a stage entered several times between reports
                // accumulates every visit.
                var ticks = Stopwatch.GetElapsedTime(_StatgeTimestamp).Ticks;
                _StageTotalElapsed += ticks;
            }

            public void StartSocketStopwatch()
            {
                _SocketTimestamp = Stopwatch.GetTimestamp();
                // The package count goes up when a round trip starts, not when it stops.
                _SocketPackages++;
            }

            public void StopSocketStopwatch()
            {
                var ticks = Stopwatch.GetElapsedTime(_SocketTimestamp).Ticks;
                _SocketTotalElapsed += ticks;
                // The two checks are independent, so the first sample sets both the minimum and
                // the maximum.
                if (ticks < _SocketMinElapsed)
                {
                    _SocketMinElapsed = ticks;
                }
                if (ticks > _SocketMaxElapsed)
                {
                    _SocketMaxElapsed = ticks;
                }
            }

            public void Reset()
            {
                _StatgeTimestamp = 0L;
                _StageTotalElapsed = 0L;

                _SocketPackages = 0L;

                _SocketTimestamp = 0L;
                _SocketTotalElapsed = 0L;

                // These extremes are replaced by the first sample, and the Min and Max properties
                // show them as zero until then.
                _SocketMinElapsed = long.MaxValue;
                _SocketMaxElapsed = long.MinValue;
            }
        }

        private readonly int _Slot;
        private readonly string _Socket;
        private readonly string _OutputFolder;

        private CommunicateStage _CurrentStage;
        private CommunicateLoopSubStage _CurrentLoopSubStage;

        /// <summary>
        /// Stages and sub-stages listed here are left out of the report.
        /// </summary>
        private readonly HashSet<CommunicateStage> _ReportIgnoreStageSet;
        private readonly HashSet<CommunicateLoopSubStage> _ReportIgnoreSubStageSet;
        private readonly IReadOnlyDictionary<CommunicateStage, Statistics> _StageStatsMap;
        private readonly IReadOnlyDictionary<CommunicateLoopSubStage, Statistics> _SubStageStatsMap;

        public int Slot => _Slot;
        public SocketStatsDumper(int slot, string socket, string outputPath)
        {
            _Slot = slot;
            _Socket = socket;
            _OutputFolder = outputPath;

            _CurrentStage = CommunicateStage.Idle;
            _CurrentLoopSubStage = CommunicateLoopSubStage.None;

            _ReportIgnoreStageSet = new HashSet<CommunicateStage>
            {
                CommunicateStage.Idle,
                CommunicateStage.Completed
            };

            _ReportIgnoreSubStageSet = new HashSet<CommunicateLoopSubStage>
            {
                CommunicateLoopSubStage.None,
                CommunicateLoopSubStage.End
            };

            // Built once with an entry for every enum value, so the indexers below always find a
            // key for a defined value.
            _StageStatsMap = StageStatsMap<CommunicateStage>(BuildDisplayName);
            _SubStageStatsMap = StageStatsMap<CommunicateLoopSubStage>(BuildDisplayName);
        }

        private Dictionary<T, Statistics> StageStatsMap<T>(Func<T, string> getDisplayNameFunc) where T : struct
        {
            var stageStatsMap = new Dictionary<T, Statistics> { };

            foreach (var stage in EnumEx.GetAll<T>())
            {
                stageStatsMap.Add(stage, new Statistics(getDisplayNameFunc(stage)));
            }

            return stageStatsMap;
        }

        private static string BuildDisplayName(CommunicateStage stage)
        {
            // Short labels fit the 5-character Stage column of the report. Values not listed fall
            // back to the enum name.
            return stage switch
            {
                CommunicateStage.Connect => "Init",
                CommunicateStage.Prepare => "Prep",
                CommunicateStage.Loop => "Loop",
                CommunicateStage.Disconnect => "Exit",
                CommunicateStage.Erase => "ERASE",
                CommunicateStage.LoadNor => "NOR",
                CommunicateStage.LoadRam => "RAM",
                CommunicateStage.LoadData => "DATA",
                _ => stage.ToString(),
            };
        }
        private static string BuildDisplayName(CommunicateLoopSubStage stage)
        {
            return stage.ToString();
        }

        public void LogSend(object data)
        {
            // Every send is charged to the current stage. While the sub-stage is anything other
            // than None, it is also charged to Run, whatever the actual sub-stage value is.
            _StageStatsMap[_CurrentStage].StartSocketStopwatch();
            if (_CurrentLoopSubStage != CommunicateLoopSubStage.None)
            {
                _SubStageStatsMap[CommunicateLoopSubStage.Run].StartSocketStopwatch();
            }
        }

        public void LogRecv(object data)
        {
            _StageStatsMap[_CurrentStage].StopSocketStopwatch();
            if (_CurrentLoopSubStage != CommunicateLoopSubStage.None)
            {
                _SubStageStatsMap[CommunicateLoopSubStage.Run].StopSocketStopwatch();
            }
        }

        public void StageChanged(CommunicateStage stage)
        {
            if (stage != _CurrentStage)
            {
                _StageStatsMap[_CurrentStage].StopStageStopwatch();
            }

            if (stage == CommunicateStage.Completed)
            {
                // The report runs after the previous stage's stopwatch was stopped above, so that
                // stage's time is included. Completed itself is never timed.
                ReportAll();

                _CurrentStage = CommunicateStage.Completed;
                // Clearing the sub-stage stops later traffic from being charged to Run.
                _CurrentLoopSubStage = CommunicateLoopSubStage.None;

                return;
            }

            _CurrentStage = stage;
            _StageStatsMap[_CurrentStage].StartStageStopwatch();
        }

        public void SubStageChanged(CommunicateLoopSubStage subStage)
        {
            _CurrentLoopSubStage = subStage;

            // Only Run is timed. End stops Run's stopwatch, but since End is not None, later
            // traffic is still charged to Run until the sub-stage becomes None.
            if (subStage == CommunicateLoopSubStage.Run)
            {
                _SubStageStatsMap[CommunicateLoopSubStage.Run].StartStageStopwatch();
            }
            if (subStage == CommunicateLoopSubStage.End)
            {
                _SubStageStatsMap[CommunicateLoopSubStage.Run].StopStageStopwatch();
            }
        }
        public void Dispose()
        {
        }

        private void ReportAll()
        {
            var sb = new StringBuilder();
            AddHeader(sb);
            // Records are reset as they are written, so each report covers only the time since the
            // previous one.
            AddBody(_StageStatsMap.Where(t => _ReportIgnoreStageSet.Contains(t.Key) == false).Select(t => t.Value), sb);
            AddBody(_SubStageStatsMap.Where(t => _ReportIgnoreSubStageSet.Contains(t.Key) == false).Select(t => t.Value), sb);
            AddFoot(sb);

            // Each report goes to a new file with a timestamp in its name.
            using var writer = CreateStreamWriter(_Slot, _Socket, _OutputFolder);
            writer.Write(sb);
        }

        private void AddBody(IEnumerable<Statistics> statistics, StringBuilder sb)
        {
            foreach (var stats in statistics)
            {
                AddStats(sb, stats);
                stats.Reset();
            }
        }

        private StringBuilder AddHeader(StringBuilder sb, int padLeftWith = 15)
        {
            sb.AppendLine();
            sb.AppendLine("==========================================================================================================");
            sb.AppendLine($"Slot{Slot} statistics");
            sb.AppendLine("----------------------------------------------------------------------------------------------------------");
            // The header uses 5 characters for the stage label and padLeftWith (15) for each of
            // the six figures, matching AddStats.
            sb.AppendPadLeft("Stage", 5).AppendPadLeft(new[] { "T(Total)", "T(Socket)", "T(Max)", "T(Min)", "T(Avg)", "Packs" }, padLeftWith).AppendLine();

            return sb;
        }

        private StringBuilder AddStats(StringBuilder sb, Statistics stats, int padLeftWith = 15)
        {
            sb.AppendPadLeft($"{stats.DisplayName ?? ""}", 5);
            // Values are shown in milliseconds rounded to 3 places. For example, 12,345,678 ticks
            // is 1234.5678 ms and prints as "1234.568 ms".
            sb.AppendPadLeft($"{Math.Round(stats.Stage.TotalMilliseconds, 3)} ms", padLeftWith);
            sb.AppendPadLeft($"{Math.Round(stats.Socket.TotalMilliseconds, 3)} ms", padLeftWith);
            sb.AppendPadLeft($"{Math.Round(stats.Max.TotalMilliseconds, 3)} ms", padLeftWith);
            sb.AppendPadLeft($"{Math.Round(stats.Min.TotalMilliseconds, 3)} ms", padLeftWith);
            sb.AppendPadLeft($"{Math.Round(stats.Avg.TotalMilliseconds, 3)} ms", padLeftWith);
            sb.AppendPadLeft($"{stats.Packages}", padLeftWith);

            sb.AppendLine();
            return sb;
        }

        private StringBuilder AddFoot(StringBuilder sb)
        {
            sb.AppendLine($"==========================================================================================================");
            return sb;
        }

        private static StreamWriter CreateStreamWriter(int slot, string prefix, string folder)
        {
            var now = DateTime.Now.ToString("yyyyMMddHHmmss_fff");
            return FileHelper.CreateStreamWriter(Path.Combine(folder, $"{prefix}_Slot_{slot}_stats_{now}.txt"));
        }
    }
}
