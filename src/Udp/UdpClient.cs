/*
 * Sends request datagrams to one remote endpoint over a DotNetty UDP channel and blocks until the
 * matching reply arrives. Connect builds an event loop, binds the channel to the local address and
 * adds a DatagramPacketHandler, whose Receive is called with a sequence number and timeout.
 * Disconnect and Dispose tear the same pieces down. Each Send gives the payload a new sequence
 * number and CRC and frames it with UdpCoder. It then resends the same frame on a bad reply CRC or
 * a timeout until the configured limits are reached, then throws. Sends need a prior Connect, and
 * all of them share the sequence counter, channel and handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DotNetty.Buffers;
using DotNetty.Common.Utilities;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using NLog;
using Ixvotor.Core.Common;


// ReSharper disable once CheckNamespace
namespace Ixvotor.Core.Communicate.Udp
{

    public class UdpClient : ICommunicate, IDisposable
    {
        /// <summary>
        /// Per-request retry state: the sequence number and CRC stay fixed across resends, while
        /// the three counters track attempts, CRC failures and timeouts separately.
        /// </summary>
        private class SendPack
        {
            public uint SeqNo { get; set; }
            public byte[] Content { get; set; }
            public byte[] Crc { get; set; }
            public TimeSpan Timeout { get; set; }

            public int SendCount { get; set; }

            public int CrcErrorCount { get; set; }

            public int TimeoutCount { get; set; }

            public bool IsResend => SendCount > 1;
        }

        /// <summary>
        /// Outcome of one send-and-wait attempt; the retry loop decides for each state whether to
        /// return, resend or throw.
        /// </summary>
        private enum ReceiveState
        {
            Success,
            CrcError,
            Timeout
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const int CRC_FIELD_LENGTH = 2;

        /// <summary>
        /// Set only after the channel binds and is active, and cleared on release; volatile so
        /// reads from other threads see the latest value.
        /// </summary>
        private volatile bool readyToSend;
        private CommunicateConfig config;
        private IEventLoop workerGroup;
        private IChannel clientChannel;
        private DatagramPacketHandler readAckHandler;
        /// <summary>
        /// Last sequence number used; Connect resets it to 0 and each non-empty Send increments it,
        /// so the first request after Connect carries 1.
        /// </summary>
        private uint seqNo;
        private IPEndPoint remoteAddress;
        public bool IsMock => config.RemoteIp == "127.0.0.1";        
        public string Name => $"UDP{SlotNo}";
        public int SlotNo => config.SlotNo;
        public string ServerIP => config.RemoteIp;
        public int ServerPort => config.RemotePort;
        /// <summary>
        /// True only when the channel exists, is active and the connect sequence completed; false
        /// after release or a failed connect.
        /// </summary>
        public bool IsConnected => (clientChannel?.Active ?? false) && readyToSend;

        /// <summary>
        /// Only parses the remote endpoint, so a malformed RemoteIp makes IPAddress.Parse throw
        /// here; nothing is opened until Connect.
        /// </summary>
        public UdpClient(CommunicateConfig config)
        {
            this.config = config;
            remoteAddress = new IPEndPoint(IPAddress.Parse(config.RemoteIp), config.RemotePort);           
        }

        public event EventHandler<CommunicateActiveChangedEventArgs> CommunicateActiveChanged;
        /// <summary>
        /// Raises the event on a thread-pool task so the handler's callback returns without waiting
        /// on subscribers; the second null check covers subscribers removed before the task runs.
        /// </summary>
        private void OnCommunicateActiveChanged(bool active)
        {
            if (CommunicateActiveChanged != null)
            {
                Task.Run(() =>
                {
                    CommunicateActiveChanged?.Invoke(this, new CommunicateActiveChangedEventArgs(SlotNo, active));
                });
            }
        }

        /// <summary>
        /// Resets the sequence counter and connects with a pipeline initializer that adds nothing;
        /// the reply handler is added after binding instead.
        /// </summary>
        public void Connect()
        {
            seqNo = 0;
            Connnect(channel => { });
        }

        /// <summary>
        /// Blocks the caller until the asynchronous connect finishes; connect failures are logged
        /// inside and not thrown, so check IsConnected afterwards.
        /// </summary>
        public void Connnect(Action<IChannel> childHandlerSetupAction)
        {
            Task.Run(() => InternalConnnectAsync(childHandlerSetupAction)).Wait();
        }

        protected async Task InternalConnnectAsync(Action<IChannel> childHandlerSetupAction)
        {
            // A live client is released first, so calling Connect again rebuilds the event loop,
            // channel and handler rather than stacking them.
            if (readyToSend)
            {
                await InternalReleaseAsync();
            }

            try
            {
                // The handler reports activity changes back through OnCommunicateActiveChanged and
                // uses big-endian order, matching UdpCoder's default encoding.
                readAckHandler = new DatagramPacketHandler(active => { OnCommunicateActiveChanged(active); }, UdpCoder.BIG_ENDIAN_BYTE_ORDER);

                workerGroup = new SingleThreadEventLoop();

                // Datagram channel with broadcast enabled and a fixed 4096-byte receive buffer per
                // read; childHandlerSetupAction runs when the channel is initialized.
                var bootstrap = new Bootstrap()
                    .Group(workerGroup)
                    .Channel<SocketDatagramChannel>()
                    .Option(ChannelOption.Allocator, UnpooledByteBufferAllocator.Default)
                    .Option(ChannelOption.SoBroadcast, true)
                    .Option(ChannelOption.IpMulticastLoopDisabled, false)
                    .Option(ChannelOption.RcvbufAllocator, new FixedRecvByteBufAllocator(4096))
                    .Handler(new ActionChannelInitializer<IChannel>(childHandlerSetupAction));

                var localEndPoint = new IPEndPoint(IPAddress.Parse(config.LocalIp), config.LocalPort);

                bootstrap.LocalAddress(localEndPoint).RemoteAddress(remoteAddress);

                // Only a bind is made, no connect call; every outgoing DatagramPacket carries
                // remoteAddress itself.
                clientChannel = await bootstrap.BindAsync(localEndPoint);
                // Added at the end of the pipeline under Name, for example UDP3 for slot 3.
                clientChannel.Pipeline.AddLast(Name, readAckHandler);

                if (!clientChannel.Active)
                {
                    throw new Exception("Connect failed.");
                }

                logger.Info($"SlotNo={SlotNo} UDP client is set up");
                readyToSend = true;
            }
            catch (Exception ex)
            {
                // Any failure tears down whatever was built so far, leaving readyToSend false, and
                // the exception is only logged.
                await InternalReleaseAsync();
                logger.Error(ex, $"SlotNo={SlotNo} UDP cannot connect to remote: {remoteAddress}");
            }
        }

        public void Disconnect()
        {
            Task.Run(() => InternalReleaseAsync()).Wait();
        }

        /// <summary>
        /// TimeSpan.Zero here means the configured receive timeout, resolved in GetTimeout.
        /// </summary>
        public byte[] Send(byte[] data)
        {
            return Send(data, TimeSpan.Zero);
        }


        /// <summary>
        /// Sends the requests one after another, each waiting for its reply, and returns replies in
        /// request order. An exception from any send propagates and the replies gathered so far are
        /// lost.
        /// </summary>
        public List<byte[]> Send(List<byte[]> listByteArray, CancellationToken token = new CancellationToken())
        {
            List<byte[]> result = new List<byte[]>();

            for (int i = 0; i < listByteArray.Count; i++)
            {
                // Cancellation is checked only between requests, so the returned list holds
                // replies for the requests already sent.
                if (token.IsCancellationRequested)
                {
                    logger.Warn("Send Orders cancelled!");
                    return result;
                }

                byte[] recv = Send(listByteArray[i]);
                result.Add(recv);

                if (logger.IsTraceEnabled)
                {
                    logger.Trace(listByteArray[i].ByteToHexStr(true));
                }
            }

            return result;
        }

        /// <summary>
        /// Sends one request and returns the reply content, throwing once retries are exhausted;
        /// request and reply are both passed to the optional SocketDumper.
        /// </summary>
        public byte[] Send(byte[] data, TimeSpan timeout)
        {
            // Null or empty data returns an empty array without sending and without consuming a
            // sequence number.
            if ((data?.Length ?? 0) == 0)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"Slot {SlotNo} send data is empty, StackTrace:{Environment.StackTrace}");
                }

                return new byte[0];
            }

            try
            { 
                config.SocketDumper?.LogSend(data);

                var ret = InternalSendAndRecv(data, timeout);

                config.SocketDumper?.LogRecv(ret);

                return ret;
            }
            catch (CrcErrorException ex)
            {
                logger.Warn(ex, $"SlotNo={SlotNo} CRC error, Msg={data.ByteToHexStr(true)}, Size={data.Length}");
                throw ex;
            }
            catch (AggregateException ex)
            {
                // Task-wrapped failures are unwrapped so callers see the first inner exception
                // rather than an AggregateException.
                var exp = ex.UnwrapFirst();
                logger.Error(exp, $"SlotNo={SlotNo} error in sending, Msg={data.ByteToHexStr(true)}, Size={data.Length}");
                throw exp;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"SlotNo={SlotNo} error in sending, Msg={data.ByteToHexStr(true)}, Size={data.Length}");
                throw;
            }
        }

        /// <summary>
        /// Zero picks config.ReceiveTimeout, and any non-positive result falls back to 500 ms.
        /// Example: Send(data) with ReceiveTimeout 0 waits 500 ms per attempt, while an explicit 2
        /// s waits 2 s.
        /// </summary>
        private TimeSpan GetTimeout(TimeSpan timeout)
        {
            var ret = timeout == TimeSpan.Zero? config.ReceiveTimeout : timeout;

            if (ret <= TimeSpan.Zero)
            {
                ret = TimeSpan.FromMilliseconds(500);
            }

            return ret;
        }

        /// <summary>
        /// Assigns the sequence number and CRC once, then resends the identical frame on CRC errors
        /// or timeouts. The CRC and timeout counters are independent, so mixed failures can produce
        /// more sends than either limit alone.
        /// </summary>
        private byte[] InternalSendAndRecv(byte[] data, TimeSpan timeout)
        {            
            seqNo++;

            var sendPack = new SendPack()
            {
                SeqNo = seqNo,
                Content = data,
                Crc = UdpCoder.CalcCRC(data),
                Timeout = GetTimeout(timeout),
            };

            // Each pass is one transmission; a SendCount above 1 marks a resend for logging.
            while (true)
            {
                sendPack.SendCount++;

                var (state, response) = InternalSendAndRecv(sendPack);

                //s成功直接返回
                if (state == ReceiveState.Success)
                {
                    if (sendPack.IsResend)
                    {
                        logger.Warn($"SlotNo={SlotNo} Retransmission successful: cnt={sendPack.SendCount} seq={sendPack.SeqNo}");
                        if (logger.IsTraceEnabled)
                        {
                            logger.Trace($"SlotNo={SlotNo}, Msg={data}, Size={data.Length}");
                        }
                    }
                    return response;
                }

                if (state == ReceiveState.CrcError)
                {
                    sendPack.CrcErrorCount++;
                    logger.Warn($"SlotNo={SlotNo} receive corrupt data,Retransmission count={sendPack.CrcErrorCount} seq={sendPack.SeqNo}");
                    if (logger.IsTraceEnabled)
                    {
                        logger.Trace($"SlotNo={SlotNo}, Msg={data}, Size={data.Length}");
                    }

                    //错误次数大于停止设置的错误重传次数，则抛出错误
                    if (sendPack.CrcErrorCount < config.CrcErrorResendCount)
                    {
                        continue;
                    }

                    throw new CrcErrorException(SlotNo, config.CrcErrorResendCount);
                }

                if (state != ReceiveState.Timeout)
                {
                    break;
                }

                sendPack.TimeoutCount++;

                // With TimeoutRetransmissionRetry 3, the first two timeouts resend and the third
                // throws TimeoutException; a value of 1 or less throws on the first timeout.
                if (sendPack.TimeoutCount >= config.TimeoutRetransmissionRetry)
                {
                    throw new TimeoutException($"Slot {SlotNo} Receive Timeout");
                }

                logger.Warn($"SlotNo={SlotNo} receive timeout,Retransmission count={sendPack.TimeoutCount}, seq={sendPack.SeqNo}");
                if (logger.IsTraceEnabled)
                {
                    logger.Trace($"SlotNo={SlotNo}, Msg={data}, Size={data.Length}");
                }
            }

            throw new NotSupportedException();
        }


        /// <summary>
        /// Called with startIndex 2, so header bytes 2 and 3 must both be 0x01; a reply with either
        /// byte different counts as a CRC error.
        /// </summary>
        private bool IsCrcValid(byte[] header, int startIndex)
        {
            return header.Length >= CRC_FIELD_LENGTH
                           && header[startIndex] == 0x01
                           && header[startIndex+1] == 0x01;
        }

        /// <summary>
        /// One transmission and wait: the write is not awaited, then Receive waits up to
        /// sendPack.Timeout for the reply to this sequence number. A TimeoutException becomes the
        /// Timeout state; any other exception, including a sequence mismatch, leaves the retry loop
        /// unretried and reaches Send's logging.
        /// </summary>
        private (ReceiveState state, byte[] response) InternalSendAndRecv(SendPack sendPack)
        {
            try
            {
                var sendMsg = new DatagramPacket(UdpCoder.Encode(sendPack.Content, sendPack.SeqNo, sendPack.Crc), remoteAddress);
                //发送消息
                clientChannel.WriteAndFlushAsync(sendMsg);

                if (sendPack.IsResend)
                {
                    logger.Warn($"SlotNo={SlotNo} resent msg: cnt={sendPack.SendCount}, seq={sendPack.SeqNo}, len={sendPack.Content.Length}");
                    if(logger.IsTraceEnabled)
                        logger.Trace($"SlotNo={SlotNo}, msg={sendPack.Content.ByteToHexStr(true)}, size={sendPack.Content.Length}");
                }
                
                var rcv = readAckHandler.Receive(sendPack.SeqNo, sendPack.Timeout);

                //响应序号和请求序号不一致
                if (rcv.SeqNo != sendPack.SeqNo)
                {
                    // A reply carrying another sequence number is a hard failure, not a reason to
                    // resend.
                    throw new Exception($"SlotNo {SlotNo} Sequence number mismatch!");
                }

                //Rrule CRC_1 检查
                if (!IsCrcValid(rcv.Header, CRC_FIELD_LENGTH))
                {
                    logger.Warn($"SlotNo={SlotNo} Rcv_CRC_Error: RcvByte[0]={rcv.Header[2]}, RcvByte[1]={rcv.Header[3]}.");
                    return (ReceiveState.CrcError, null);
                }

                //CRC值检查
                if (config.UDPCrcCheck && !rcv.Crc.SequenceEqual(sendPack.Crc))
                {
                    // With UDPCrcCheck on, the reply must carry the same two CRC bytes computed
                    // for this request's content; otherwise the request is resent.
                    logger.Warn($"SlotNo={SlotNo} Content_CRC_Error: SendCRC={sendPack.Crc.ByteToHexStr(true)}, RecvCRC={rcv.Crc.ByteToHexStr(true)}.");
                    return (ReceiveState.CrcError, null);
                }

                if (logger.IsTraceEnabled)
                {
                    logger.Trace($"SlotNo={SlotNo} Remote Address={remoteAddress}, RcvMsgLength={rcv.Content.Length}, RcvMsg={rcv.Content.ByteToHexStr(true)}");
                }

                // Only the reply's content is returned; its header and CRC stay inside this class.
                return (ReceiveState.Success, rcv.Content);
            }
            catch (TimeoutException)
            {
                return (ReceiveState.Timeout, null);
            }
        }

        /// <summary>
        /// Closes the channel before shutting the event loop down (100 ms quiet period, 1 s limit),
        /// then disposes the handler. Each step is skipped when already null, so a repeated call
        /// only clears the flag and logs.
        /// </summary>
        private async Task InternalReleaseAsync()
        {           

            if (clientChannel != null)
            {
                await clientChannel.DisconnectAsync();
                await clientChannel.CloseAsync();
                clientChannel = null;
            }

            if (workerGroup != null)
            {
                await workerGroup.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1));
                workerGroup = null;
            }

            if (readAckHandler != null)
            {
                readAckHandler.Dispose();
                readAckHandler = null;
            }

            readyToSend = false;
            logger.Info($"SlotNo={SlotNo} UDP client is released");
        }

        /// <summary>
        /// Same release as Disconnect, blocking until it completes.
        /// </summary>
        public void Dispose()
        {
            Task.Run(() => InternalReleaseAsync()).Wait();
        }

        public override string ToString()
        {
            return $"UDP: {Name}, {ServerIP}:{ServerPort}";
        }
    }
}
