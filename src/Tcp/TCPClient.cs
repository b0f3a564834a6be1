/*
 * Provides a blocking request-reply TCP client for one slot, built on DotNetty. Connecting creates
 * a single-thread event loop and a pipeline with an optional dump decoder, a frame encoder stamped
 * with a sequence number and a frame decoder. A ReadAckHandler is appended after the connection
 * succeeds. Send validates the payload and then loops over single attempts that write the data and
 * wait for a reply carrying the same sequence number and two check bytes. CRC-error replies,
 * timeouts and exceptions are retried up to configured counts, with an optional reconnect between
 * tries. A retry reuses the sequence number, while a new command increments it.
 * InternalReleaseAsync handles teardown for disconnect, dispose, reconnect and failed connects.
 */
using DotNetty.Buffers;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using NLog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ixvotor.Core.Common;
using Ixvotor.Core.Communicate.Dump;

namespace Ixvotor.Core.Communicate.Tcp
{
    public class TCPClient : ICommunicate, IDisposable
    {
        /// <summary>
        /// T4210芯片芯片要求最大数据长度限制为65527 bytes
        /// 但现版本的芯片返回的数据实际只支持65525，现固件版本68H的下位机若发送65527的数据包，需从收到包的包头开始，让芯片接收数据65525 bytes，如果发送数据包为65525加后续的数据则不用修改。
        /// </summary>
        private const int MAX_SEND_LENGTH = 65527;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only after a channel has connected and is active, and cleared by
        /// InternalReleaseAsync. It gates Send and IsConnected.
        /// </summary>
        private volatile bool readyToSend = false;
        /// <summary>
        /// Incremented once per new command and kept unchanged for resends, so a reply can be
        /// matched to its command.
        /// </summary>
        private uint seqNo = 0;
        private CommunicateConfig config;
        private IPEndPoint remoteAddress;
        private IPEndPoint localAddress;
        private IEventLoop workerGroup;
        private IChannel clientChannel;
        private ReadAckHandler readAckHandler;
        private IIxvotorEncoder ixvotorEncoder;
        //globle filter
        private static CommandResendFilter _CommandResendFilter = new CommandResendFilter();

        /// <summary>
        /// A plain string comparison, so only this exact loopback text counts.
        /// </summary>
        public bool IsMock => config.RemoteIp == "127.0.0.1";

        public string Name => config.Name;

        public int SlotNo => config.SlotNo;

        public string ServerIP => config.RemoteIp;

        public int ServerPort => config.RemotePort;

        /// <summary>
        /// 是否已经连接
        /// </summary>
        public bool IsConnected => clientChannel != null && clientChannel.Active && readyToSend;
        public TCPClient(CommunicateConfig config)
        {
            this.config = config;
            // IPAddress.Parse throws on malformed text, so a bad configuration fails at
            // construction rather than at connect time.
            this.remoteAddress = new IPEndPoint(IPAddress.Parse(config.RemoteIp), config.RemotePort);
            this.localAddress = new IPEndPoint(IPAddress.Parse(config.LocalIp), config.LocalPort);
        }

        public event EventHandler<CommunicateActiveChangedEventArgs> CommunicateActiveChanged;
        private void OnCommunicateActiveChanged(bool active)
        {
            if (this.CommunicateActiveChanged != null)
            {
                // Raised fire-and-forget on the thread pool, so subscribers do not run on the
                // thread that reported the change. When that change comes from ReadAckHandler,
                // this is the channel's event loop.
                _ = Task.Run(() => this.CommunicateActiveChanged?.Invoke(this, new CommunicateActiveChangedEventArgs(this.SlotNo, active)));
            }
        }

        public void Connect()
        {
            // Blocks the caller until the attempt ends. Connect failures are logged and swallowed
            // inside, so callers must check IsConnected.
            Task.Run(() => this.InternalConnectAsync()).Wait();
        }

        protected async Task InternalConnectAsync()
        {
            // An existing ready connection is torn down first, so every connect starts from fresh
            // state.
            if (readyToSend)
            {
                await InternalReleaseAsync();
            }
            try
            {
                ISocketDumper socketDumper = this.config.SocketDumper;

                this.workerGroup = new SingleThreadEventLoop($"Slot-{SlotNo}-STEE-Netty-worker");
                // A new handler per connection means frames queued from an earlier channel are
                // never read by this one.
                this.readAckHandler = new ReadAckHandler(this.config.ReceiveTimeout, OnCommunicateActiveChanged);
                // This encoder instance stays referenced, so InternalSendAndRecv can set its SeqNo
                // before each write.
                this.ixvotorEncoder = new IxvotorSlimEncoder(0x2, 0x06);


                var bootstrap = new Bootstrap();

                _ = bootstrap.Group(this.workerGroup)
                    .Channel<TcpSocketChannel>()
                    .Option(ChannelOption.TcpNodelay, true)
                    .Option(ChannelOption.ConnectTimeout, TimeSpan.FromSeconds(2))
                    .Handler(new ActionChannelInitializer<ISocketChannel>(channel =>
                    {
                        IChannelPipeline pipeline = channel.Pipeline;

                        // Socket Dumper
                        if (socketDumper != null)
                        {
                            // The predecoder and dump handler are added only when a dumper is
                            // configured, ahead of the regular encoder and decoder.
                            _ = pipeline.AddLast("inbound predecoder", new IxvotorDecoder(0xFFFF, 0, 0x2, 0x04, 0));
                            _ = pipeline.AddLast("socket dump", new SocketDumpHandler(socketDumper));
                        }

                        _ = pipeline.AddLast("server prepender", this.ixvotorEncoder);
                        _ = pipeline.AddLast("server decoder", new IxvotorSlimDecoder(0xFFFF, 0, 0x2, 0x04, 0x02));
                    }));

                logger.Info("TCP {0} client is connecting to remote: {1}, local: {2}", SlotNo, this.remoteAddress, this.localAddress);

                this.clientChannel = await bootstrap.ConnectAsync(this.remoteAddress, this.localAddress);
                // Appended after ConnectAsync returns, behind the decoder, so it receives decoded
                // frames only.
                this.clientChannel.Pipeline.AddLast(Name, this.readAckHandler);

                if (!this.clientChannel.Active)
                {
                    throw new Exception("Connect failed.");
                }

                // Set only on full success. Any failure leaves it false, and the reconnect loop in
                // InternalReconnectAsync relies on that.
                this.readyToSend = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Tcp client cannot connect to server: {this.remoteAddress}");
                // Releases whatever was built before the failure, then returns normally without
                // rethrowing.
                await InternalReleaseAsync();
                return;
            }
        }

        public void Disconnect()
        {
            Task.Run(() => this.InternalReleaseAsync()).Wait();
        }

        public byte[] Send(byte[] data)
        {
            // A default TimeSpan makes Receive use the handler's configured receive timeout.
            return this.Send(data, default);
        }

        /// <summary>
        /// Sends the commands one after another and collects the replies in order. Cancellation is
        /// checked only between sends, so a cancelled call returns the replies gathered so far. An
        /// exception from any send propagates, and the earlier replies are lost.
        /// </summary>
        public List<byte[]> Send(List<byte[]> listByteArray, CancellationToken token = default)
        {
            var replyList = new List<byte[]>();

            for (int i = 0; i < listByteArray.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    logger.Warn($"TCP send canceled!");
                    return replyList;
                }
                var reply = Send(listByteArray[i]);
                replyList.Add(reply);

                if (logger.IsTraceEnabled)
                {
                    logger.Trace(HexHelper.ByteToHexStr(listByteArray[i], true));
                }
            }
            return replyList;
        }

        public byte[] Send(byte[] data, TimeSpan timeout)
        {
            if (!readyToSend)
            {
                throw new Exception($"Slot {SlotNo} Not Ready To Send");
            }

            // A null payload is treated as empty, so it returns an empty array without I/O and
            // without consuming a sequence number.
            int sndDataLength = data?.Length ?? 0;

            if (sndDataLength == 0)
            {
                //空数据无需发送
                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"Slot {SlotNo} send data is empty, StackTrace:{Environment.StackTrace}");
                }
                return new byte[0];
            }

            // The limit is inclusive: 65527 bytes are sent, but 65528 throw before anything is
            // written.
            if (sndDataLength > MAX_SEND_LENGTH)
            {
                throw new Exception($"Slot {SlotNo} the length of the sent data exceeds the limit, data length={data.Length} limit=[0,{MAX_SEND_LENGTH}]!");
            }

            try
            {
                return this.InternalSendAndRecv(data, timeout);
            }
            catch (CrcErrorException cex)
            {
                // Reached only after the CRC retries in InternalSendAndRecv are exhausted.
                logger.Warn(cex, $"SlotNo={SlotNo} CRC error, Msg={HexHelper.ByteToHexStr(data, true)}, Size={data.Length}");
                throw;

            }
            catch (AggregateException ex)
            {
                var err = ex.UnwrapFirst();
                logger.Error(err, $"Slot {SlotNo} error in sending, Size={data.Length}, Msg={HexHelper.ByteToHexStr(data, true)}");
                throw err;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Slot {SlotNo} error in sending, Size={data.Length}, Msg={HexHelper.ByteToHexStr(data, true)}");
                throw;
            }
        }

        /// <summary>
        /// Outcome of a single write-and-receive attempt, which the retry loop in
        /// InternalSendAndRecv(byte[], TimeSpan) acts on.
        /// </summary>
        enum SendRecvState
        {
            Success,
            CrcError,
            Timeout,
            Exception
        }

        /// <summary>
        /// Repeats single attempts until one succeeds or a retry budget runs out. CRC errors and
        /// timeouts or exceptions are counted separately, so a mix of both can produce more
        /// attempts than either limit alone.
        /// </summary>
        private byte[] InternalSendAndRecv(byte[] data, TimeSpan timeout)
        {

            int tryCount = 0;//总共发送的次数
            int resendCount = 0;//超时后重发次数
            int crcResendCount = 0;//CRC错误后重发次数
            while (true)
            {
                tryCount++;
                // From the second attempt on, if ResendNextPkt is set and the shared filter allows
                // it, the command is abandoned and an empty reply is returned.
                if (tryCount > 1 && config.ResendNextPkt && _CommandResendFilter.CanSkip(data))
                {
                    logger.Warn($"Slot {SlotNo} command no need resend, Msg={HexHelper.ByteToHexStr(data, true)}, Size={data.Length}");
                    return new byte[0];
                }

                // Passing tryCount > 1 marks a resend, so the sequence number is not incremented.
                var res = this.InternalSendAndRecv(data, tryCount > 1, timeout);
                if (res.state == SendRecvState.Success)
                {
                    return res.rcvData;
                }

                if (res.state == SendRecvState.CrcError)
                {
                    crcResendCount++;
                    logger.Warn($"Slot {SlotNo} receive corrupt data, Retransmission count={crcResendCount}, send msg: {HexHelper.ByteToHexStr(data, true)}, Size={data.Length}");
                    // Example: with CrcErrorResendCount = 3, the fourth CRC-error reply throws, so
                    // at most three resends follow CRC errors.
                    if (crcResendCount > config.CrcErrorResendCount)
                    {
                        throw new CrcErrorException(SlotNo, config.CrcErrorResendCount);
                    }
                    continue;
                }

                if (res.state == SendRecvState.Timeout || res.state == SendRecvState.Exception)
                {
                    resendCount++;

                    if (config.TimeoutReconnect)
                    {
                        //重新连接
                        logger.Info($"Slot {SlotNo} Timeout/exception! Try reconnect, Delay: {config.TimeoutReconnectDelay}ms");
                        // Reconnects before the retransmission. If the reconnect fails, its
                        // exception leaves this loop and no further resend happens.
                        InternalReconnect(config.TimeoutReconnectDelay);
                    }

                    logger.Warn($"Slot {SlotNo} Receive timeout/exception, Retransmission count={resendCount}, send msg={HexHelper.ByteToHexStr(data, true)}, Size={data.Length}");

                    // Example: with TimeoutRetransmissionRetry = 2, the third timeout or exception
                    // breaks out of the loop.
                    if (resendCount > config.TimeoutRetransmissionRetry)
                    {
                        //重发次数用尽判定失败
                        break;
                    }
                    continue;
                }

                throw new NotSupportedException();
            }

            // Thrown also when the last failure was an exception rather than a timeout.
            throw new TimeoutException($"Slot {SlotNo} Receive Timeout");
        }

        /// <summary>
        /// 重连
        /// </summary>
        /// <param name="delay"></param>
        internal void InternalReconnect(int delay)
        {
            Task.Run(() => this.InternalReconnectAsync(delay)).Wait();
        }
        /// <summary>
        /// Releases the connection, then tries to connect again, waiting before every attempt
        /// including the first. Because it is a do-while, at least one attempt is made even when
        /// TimeoutRetransmissionRetry is zero. Failure is reported by throwing after the last
        /// attempt.
        /// </summary>
        private async Task InternalReconnectAsync(int delay)
        {
            logger.Info($"Slot {SlotNo} try release connection.");
            await InternalReleaseAsync();
            logger.Info($"Slot {SlotNo} Release connection completed.");
            int tryCount = 0;
            do
            {
                tryCount++;
                DelayHelper.Sleep(delay, nameof(InternalReconnectAsync));
                logger.Info($"Slot {SlotNo} try reconnect: {this.remoteAddress}, Retransmission: {tryCount}");
                await InternalConnectAsync();
            }
            while (!readyToSend && tryCount < config.TimeoutRetransmissionRetry);

            // InternalConnectAsync swallows its own errors, so readiness is the only sign of
            // success.
            if (!readyToSend)
            {
                throw new Exception($"Slot {SlotNo} reconnect: {this.remoteAddress} failed.");
            }

            logger.Info($"Slot {SlotNo} Reconnect: {this.remoteAddress} success, Is ready to resend command!");
        }

        /// <summary>
        /// 发送并接收数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="resend"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private (SendRecvState state, byte[] rcvData) InternalSendAndRecv(byte[] data, bool resend, TimeSpan timeout)
        {
            // Declared outside the try so the finally block can release it on every path.
            IByteBuffer rcvBuf = null;
            try
            {
                if (!readyToSend)
                {
                    throw new InvalidOperationException($"Slot {SlotNo} Channel is not ready!");
                }

                if (!resend)
                {
                    seqNo++;
                }

                // The encoder is given the current number before the write, so the outgoing frame
                // carries it.
                ixvotorEncoder.SeqNo = seqNo;

                // Wraps the caller's array without copying it.
                var byteBuffer = Unpooled.WrappedBuffer(data);

                // The write is not awaited. Success or failure is learned only through the reply
                // or the exception that Receive returns.
                this.clientChannel.WriteAndFlushAsync(byteBuffer);

                if (logger.IsTraceEnabled)
                {
                    logger.Trace($"Remote={this.remoteAddress}, SndMsgLength={data.Length}, SendMsg={HexHelper.ByteToHexStr(data, true)}");
                }

                // Blocks for the reply. A queued exception is rethrown here, and a timeout becomes
                // the Timeout state below.
                rcvBuf = this.readAckHandler.Receive(timeout);

                // Eight bytes are the minimum header: four for the sequence number, two for the
                // length and two check bytes.
                if (rcvBuf.ReadableBytes < 8)
                {
                    throw new System.IO.InvalidDataException("Invalid data received.");
                }

                var rcvSerialNo = rcvBuf.ReadUnsignedInt(); // 接收到的序列号
                // A mismatched number is rethrown to the caller with the remaining reply bytes,
                // and it is not retried.
                if (rcvSerialNo != this.seqNo)
                {
                    byte[] rxBytes = new byte[rcvBuf.ReadableBytes];
                    rcvBuf.ReadBytes(rxBytes, 0, rxBytes.Length);

                    throw new UnexpectedSeqNoException(SlotNo, seqNo, rcvSerialNo, data, rxBytes);
                }

                //跳过长度
                rcvBuf.SkipBytes(2);

                var rcvCrcValueBuffArray = new byte[2];
                rcvBuf.ReadBytes(rcvCrcValueBuffArray, 0, 2); //读校验值

                // The check bytes 1,1 mean success, and 255,255 mean a CRC error that the loop
                // will resend. Any other pair throws UnexpectedCrcException without a retry.
                if (rcvCrcValueBuffArray[0] != 1 || rcvCrcValueBuffArray[1] != 1)
                {
                    logger.Warn($"Rcv_CRC_Error: RcvByte[0]={rcvCrcValueBuffArray[0]}, RcvByte[1]={rcvCrcValueBuffArray[1]}.");
                    if (rcvCrcValueBuffArray[0] != 255 || rcvCrcValueBuffArray[1] != 255)
                    {
                        throw new UnexpectedCrcException(SlotNo, rcvCrcValueBuffArray);
                    }
                    return (SendRecvState.CrcError, null);
                }

                // The last two readable bytes are excluded. Example: 20 readable bytes minus the 8
                // header bytes leaves 12, so 10 bytes are returned.
                var retData = new byte[rcvBuf.ReadableBytes - 2];
                rcvBuf.ReadBytes(retData, 0, retData.Length); //读取数据
                if (logger.IsTraceEnabled)
                {
                    logger.Trace($"Remote={this.remoteAddress}, RcvMsgLength={retData.Length}, RcvMsg={HexHelper.ByteToHexStr(retData, true)}");
                }
                return (SendRecvState.Success, retData);
            }
            catch (UnexpectedSeqNoException)
            {
                throw;
            }
            catch (UnexpectedCrcException)
            {
                throw;
            }
            catch (TimeoutException toex)
            {
                logger.Warn(toex, $"TCP timeout:{timeout}");
                return (SendRecvState.Timeout, null);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"TCP send/recv error:");
                return (SendRecvState.Exception, null);
            }
            finally
            {
                if (rcvBuf != null)
                {
                    // The buffer is released on every path, including after its bytes have been
                    // copied into retData.
                    rcvBuf.Release();
                }
            }
        }

        /// <summary>
        /// Does nothing unless readyToSend is set or a failed connect left its event loop. The
        /// channel is closed before its event loop is shut down, and the handler is disposed last.
        /// </summary>
        private async Task InternalReleaseAsync()
        {
            if (!this.readyToSend && this.workerGroup == null)
            {
                return;
            }
            if (this.clientChannel != null)
            {
                // Disconnect runs first so ReadAckHandler reports inactive before the channel is
                // closed.
                await this.clientChannel.DisconnectAsync();
                await this.clientChannel.CloseAsync();
                this.clientChannel = null;
            }
            if (this.workerGroup != null)
            {
                // Waits for a 100 ms quiet period and gives up after at most one second.
                await this.workerGroup.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1));
                this.workerGroup = null;
            }
            if (this.readAckHandler != null)
            {
                // Disposing releases any reply buffers still queued from this connection.
                this.readAckHandler.Dispose();
                this.readAckHandler = null;
            }
            this.readyToSend = false;

            logger.Info($"Tcp client is released, Slot: {SlotNo}, Remote: {this.remoteAddress}");
        }
        public void Dispose()
        {
            // Blocks until the release finishes, on the thread pool as Disconnect does.
            Task.Run(() => this.InternalReleaseAsync()).Wait();
        }

        public override string ToString() => $"TCP: {Name}, {ServerIP}:{ServerPort}";
    }
}
