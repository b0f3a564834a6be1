/*
 * Wraps another communicator and forwards connection, naming and activity events to it. If it was
 * built with the protocol flag, Connect also probes the firmware with a query command to learn
 * whether current-monitoring replies are in use. While that mode is on, every Send reply goes
 * through CurrrentRowDataParser: the caller gets back only the original payload, and any
 * current-monitoring report goes to the callback. The mode comes from the last successful Connect;
 * Disconnect does not reset it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NLog;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate
{
    /// <summary>
    /// 电流监控数据解析装饰器
    /// </summary>
    public class CommunicateCurrentMonitoringDecorator : ICommunicate, IDisposable, ICommunicateDecorator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only by SetProtocolMode; it stays false when the protocol flag was not given.
        /// </summary>
        private bool _IsNewProtocolMode = false;

        public string Name => _Communicate.Name;
        public bool IsMock => _Communicate.IsMock;
        public bool IsConnected => _Communicate.IsConnected;
        public int SlotNo => _Communicate.SlotNo;
        public string ServerIP => _Communicate.ServerIP;
        public int ServerPort => _Communicate.ServerPort;
        public bool IsNewProtocolMode => _IsNewProtocolMode;
        /// <summary>
        /// get the original communicator.
        /// </summary>
        public ICommunicate DecoratedCommunicator => this._Communicate;

        private ICommunicate _Communicate;

        /// <summary>
        /// 回调结果
        /// </summary>
        private Action<CurrentMonitorReplyData> _Callback;

        private CurrrentRowDataParser _currrentRowDataParser;
        private bool _isReadReadProtocol;

        /// <summary>
        /// Initializes a new instance of the <see cref="CommunicateCurrentMonitoringDecorator" /> class.
        /// </summary>
        /// <param name="communicate">收发器</param>
        /// <param name="callback">需要处理的回调结果</param>
        public CommunicateCurrentMonitoringDecorator(ICommunicate communicate, Action<CurrentMonitorReplyData> callback,
            bool isReadReadProtocol)
        {
            this._Communicate = communicate;
            this._Callback = callback;
            //分发 编码器激活事件
            this._Communicate.CommunicateActiveChanged += (s, e) => CommunicateActiveChanged?.Invoke(s, e);
            _currrentRowDataParser = new CurrrentRowDataParser();
            this._isReadReadProtocol = isReadReadProtocol;
        }

        public void Connect()
        {
            this._Communicate.Connect();
            // The probe runs only after the inner Connect returns, because it sends through the
            // connection. If Connect throws, the mode is left unchanged.
            if (_isReadReadProtocol)
            {
                SetProtocolMode();
            }
        }

        /// <summary>
        /// 断开联机
        /// </summary>
        public void Disconnect()
        {
            this._Communicate.Disconnect();
        }

        public void Dispose()
        {
            this._Communicate.Dispose();
        }

        public byte[] Send(byte[] data)
        {
            var reply = this._Communicate.Send(data);
            //如果是新协议，解析当前数据
            if (_IsNewProtocolMode && _isReadReadProtocol)
            {
                // If the parse fails, the exception reaches the caller of Send and no reply is
                // returned.
                var orgData = this._currrentRowDataParser.Parse(reply);
                //还原回到真实数据值
                reply = orgData.OrgData;
                //如果当前数据上报，进行回调
                if (orgData.ReplyType != 0)
                {
                    // A ReplyType of 0 carries only the original reply; any other type also
                    // carries current data and is passed to the callback, if one was given.
                    this._Callback?.Invoke(orgData);
                }
            }

            return reply;
        }

        public byte[] Send(byte[] data, TimeSpan timeout)
        {
            // Same unwrapping as Send(byte[]), using the caller's timeout for the inner send.
            var reply = this._Communicate.Send(data, timeout);
            //如果是新协议，解析当前数据
            if (_IsNewProtocolMode && _isReadReadProtocol)
            {
                var orgData = this._currrentRowDataParser.Parse(reply);
                //还原回到真实数据值
                reply = orgData.OrgData;
                //如果当前数据上报，进行回调
                if (orgData.ReplyType != 0)
                {
                    this._Callback?.Invoke(orgData);
                }
            }

            return reply;
        }

        public event EventHandler<CommunicateActiveChangedEventArgs> CommunicateActiveChanged;
        
        /// <summary>
        /// 设置监控协议模式
        /// </summary>
        private void SetProtocolMode()
        {
            // The query uses the same two-byte header layout as the other commands. Its reply is
            // only checked for the single-zero-byte case.
            byte[] queryCmd = new byte[] { 0x0E, 0x48, };
            byte[] replyData = new byte[0];

            try
            {
                replyData = this._Communicate.Send(queryCmd);
                // Only a one-byte reply of 0 means the firmware lacks support; any other reply,
                // including an empty one, turns the new mode on.
                if (replyData.Length == 1 && replyData[0] == 0)
                {
                    _IsNewProtocolMode = false;
                    logger.Info(
                        $"The firmware does not support the current monitoring protocol,Slot={this._Communicate.SlotNo},receive={HexHelper.ByteToHexStr(replyData, true)}");
                }
                else
                {
                    _IsNewProtocolMode = true;
                    logger.Info(
                        $"The firmware  support the current monitoring protocol,Slot={this._Communicate.SlotNo},receive={HexHelper.ByteToHexStr(replyData, true)}");

                }
            }
            catch (Exception ex)
            {
                    // A failed probe is treated as no support, so later replies pass through
                    // without parsing.
                    _IsNewProtocolMode = false;
                logger.Warn(ex,
                    $"The firmware does not support the current monitoring protocol,Slot={this._Communicate.SlotNo},receive={HexHelper.ByteToHexStr(replyData, true)}");

            }
        }

        /// <summary>
        /// Goes through this decorator's own Send, so every reply is unwrapped. Cancellation is
        /// checked before each command, and the replies gathered so far are returned.
        /// </summary>
        public List<byte[]> Send(List<byte[]> listByteArray, CancellationToken token = new CancellationToken())
        {
            var res = new List<byte[]>();
            for (var i = 0; i < listByteArray.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    return res;
                }

                var result = this.Send(listByteArray[i]);
                res.Add(result);
            }

            return res;
        }

        public override string ToString()
        {
            return $"CurrentMonitoring, {_Communicate}";
        }
    }
}
