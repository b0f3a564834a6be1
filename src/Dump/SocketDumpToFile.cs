/*
 * Writes hex dumps of sent and received socket bytes to text files, with one file per direction
 * for each communication stage. Each logging call copies its bytes into a pooled array, or creates
 * a stage marker, and posts it into a chain of buffer, transform and write blocks that run one
 * item at a time in post order. The transform step turns the bytes into hex text. The write step
 * either appends a line to the writer for that direction or, on a stage marker, closes the current
 * files and opens new ones named after the stage. Disposing posts an Idle marker, completes the
 * chain and blocks until every queued item is written.
 */
using DotNetty.Buffers;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate.Dump
{
    public sealed class SocketDumpToFile : SocketDumperBase, IStageChangeTarget
    {
        /// <summary>
        /// Holds one direction's bytes in an array rented from the shared pool. That array can be
        /// longer than the data, so _Count records the real length, and Dispose returns the array
        /// to the pool.
        /// </summary>
        private sealed class CommandData : IDumpData, IDisposable
        {
            private byte[] _Raw { get; }
            private int _Count { get; }
            public SocketDumpMode Mode { get; }
            public string? HexText { get; private set; }
            private CommandData(SocketDumpMode mode)
            {
                Mode = mode;
            }

            public CommandData(SocketDumpMode mode, byte[] raw) : this(mode)
            {
                _Count = raw.Length;
                // Rent may return a larger array, so only the first _Count bytes are filled and
                // used.
                _Raw = ArrayPool<byte>.Shared.Rent(_Count);
                Buffer.BlockCopy(raw, 0, _Raw, 0, _Count);
            }

            public CommandData(SocketDumpMode mode, IByteBuffer data) : this(mode)
            {
                _Count = data.ReadableBytes;
                _Raw = ArrayPool<byte>.Shared.Rent(_Count);

                // Reads the readable bytes without moving the reader index, so the buffer is left
                // as the caller had it.
                data.GetBytes(data.ReaderIndex, _Raw, 0, _Count);
            }

            public IDumpData Transform()
            {
                // Runs inside the transform block, not on the thread that logged the data, and
                // passes _Count along because the pooled array can be longer than the data.
                HexText = HexHelper.ByteToHexStr(_Raw, _Count, true);

                return this;
            }

            public void Dispose()
            {
                ArrayPool<byte>.Shared.Return(_Raw);
            }
        }

        /// <summary>
        /// Marks a stage change. It passes through the transform unchanged and tells the write step
        /// to rotate the files.
        /// </summary>
        private sealed class StageData : IDumpData
        {
            public CommunicateStage Stage { get; }
            internal StageData(CommunicateStage stage)
            {
                Stage = stage;
            }
            public IDumpData Transform() => this;
        }

        /// <summary>
        /// Owns the writers for each direction. Only the write block touches them, and that block
        /// runs one item at a time, so the map is never used concurrently.
        /// </summary>
        private sealed class CommandWriterPipeline
        {
            private readonly int _slot;
            private readonly string _socket;
            private readonly string _outputPath;

            private readonly bool _supportSend;
            private readonly bool _supportRecv;
            private readonly Dictionary<SocketDumpMode, StreamWriter> _writerMap;

            private BufferBlock<IDumpData>? _bufferBlock;
            private TransformBlock<IDumpData, IDumpData>? _transformBlock;
            private ActionBlock<IDumpData>? _writeToFileBlock;

            public CommandWriterPipeline(SocketDumpMode mode, int slot, string socket, string outputPath)

            {
                _slot = slot;
                _socket = socket;
                _outputPath = outputPath;

                // Decided once from the mode. A direction that is not supported never gets a
                // writer, so its data is dropped in WriteAsync.
                _supportSend = IsSupport(mode, SocketDumpMode.Send);
                _supportRecv = IsSupport(mode, SocketDumpMode.Recv);

                _writerMap = new Dictionary<SocketDumpMode, StreamWriter>();
            }

            private StreamWriter CreateStreamWriter(string folder, string prefix, int slot, string suffix, CommunicateStage stage)
            {
                // The millisecond timestamp keeps names distinct when a stage repeats. For
                // example, socket "A", slot 2 and Send give A_Slot_2_{stageName}_Send_{time}.txt.
                var time = DateTime.Now.ToString("yyyyMMddHHmmss_fff");
                var stageName = stage.GetDescription();
                var fullPath = Path.Combine(folder, $"{prefix}_Slot_{slot}_{stageName}_{suffix}_{time}.txt");
                return FileHelper.CreateStreamWriter(fullPath);
            }

            private void CreateWriters(StageData data)
            {
                // Idle opens no files, so the Idle marker posted by Close only closes the current
                // ones.
                if (data.Stage == CommunicateStage.Idle)
                {
                    return;
                }

                if (_supportSend)
                {
                    _writerMap[SocketDumpMode.Send] = CreateStreamWriter(_outputPath, _socket, _slot, nameof(SocketDumpMode.Send), data.Stage);
                }

                if (_supportRecv)
                {
                    _writerMap[SocketDumpMode.Recv] = CreateStreamWriter(_outputPath, _socket, _slot, nameof(SocketDumpMode.Recv), data.Stage);
                }
            }

            private void CloseWriters()
            {
                foreach (var writer in _writerMap.Values)
                {
                    writer.Dispose();
                }
                _writerMap.Clear();
            }

            private async Task WriteAsync(CommandData data)
            {
                // The pooled array is returned to the pool even when no writer exists for this
                // direction, for example before the first non-Idle stage.
                using (data)
                {
                    if (_writerMap.TryGetValue(data.Mode, out var writer))
                    {
                        await writer.WriteLineAsync(data.HexText);
                    }
                }
            }

            private async Task WriteToFileAsync(IDumpData data)
            {
                if (data is CommandData command)
                {
                    await WriteAsync(command);
                }
                else if (data is StageData stage)
                {
                    // Closing before creating ends and flushes the previous stage's files. A
                    // repeat of the same stage also starts fresh files.
                    CloseWriters();
                    CreateWriters(stage);
                }
            }

            public void Create()
            {
                // A single worker per block, with ordering on, keeps stage markers and data in the
                // order they were posted. Bytes therefore land in the files of the stage that was
                // current when they were logged.
                var dataflowBlockOptions = new ExecutionDataflowBlockOptions()
                {
                    EnsureOrdered = true,
                    MaxDegreeOfParallelism = 1,
                    BoundedCapacity = DataflowBlockOptions.Unbounded
                };
                // Completion flows from buffer to transform to write, so waiting on the last block
                // waits for the whole queue to drain.
                var linkOptions = new DataflowLinkOptions() { PropagateCompletion = true };


                _bufferBlock = new BufferBlock<IDumpData>(dataflowBlockOptions);


                _transformBlock = new TransformBlock<IDumpData, IDumpData>(x => x.Transform(), dataflowBlockOptions);


                _writeToFileBlock = new ActionBlock<IDumpData>(async x => await WriteToFileAsync(x), dataflowBlockOptions);


                _bufferBlock.LinkTo(_transformBlock, linkOptions);
                _transformBlock.LinkTo(_writeToFileBlock, linkOptions);
            }

            public void Post(IDumpData data)
            {
                // Does nothing before Create or after Close, when the block is null. Capacity is
                // unbounded, so Post otherwise accepts the item at once.
                _bufferBlock?.Post(data);
            }

            public void Close()
            {
                // The Idle marker is queued before Complete so that the write step itself closes
                // the last stage's files.
                _bufferBlock?.Post(new StageData(CommunicateStage.Idle));
                _bufferBlock?.Complete();
                // Blocks the caller until every queued item has been written.
                _writeToFileBlock?.Completion.Wait();

                _bufferBlock = null;
                _transformBlock = null;
                _writeToFileBlock = null;
            }
        }

        private interface IDumpData
        {
            IDumpData Transform();
        }

        private readonly CommandWriterPipeline _pipeline;

        public SocketDumpToFile(int slot, SocketDumpMode mode, SocketDumpData data, string socket, string outputPath) : base(slot, mode, data)
        {
            _pipeline = new CommandWriterPipeline(mode, slot, socket, outputPath);
            // The blocks are built during construction, so logging can post right away.
            _pipeline.Create();
        }

        protected override void StageChangedHandler()
        {
            // CurrentStage is read when the marker is posted, so the marker carries the stage as
            // it was at the moment of change.
            _pipeline.Post(new StageData(CurrentStage));
        }

        protected override void LogSendBytes(byte[] data)
        {
            _pipeline.Post(new CommandData(SocketDumpMode.Send, data));
        }
        protected override void LogRecvBytes(byte[] data)
        {
            _pipeline.Post(new CommandData(SocketDumpMode.Recv, data));
        }
        protected override void LogSendByteBuffer(IByteBuffer buffer)
        {
            _pipeline.Post(new CommandData(SocketDumpMode.Send, buffer));
        }
        protected override void LogRecvByteBuffer(IByteBuffer buffer)
        {
            _pipeline.Post(new CommandData(SocketDumpMode.Recv, buffer));
        }

        public override void Dispose()
        {
            _pipeline.Close();
        }
    }
}
