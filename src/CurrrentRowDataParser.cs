/*
 * Splits a reply frame in the current-monitoring protocol into a CurrentMonitorReplyData. It reads
 * fixed-position big-endian 16-bit fields, copies out the original payload, and for type 1 frames
 * goes on to read the alarm, range and per-channel ADC block. Any malformed frame is logged as hex
 * and the exception is rethrown to the caller.
 */
using System;
using System.Linq;
using NLog;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate
{
    /// <summary>
    /// 主芯广播协议，当前监控数据解析（新协议）
    /// </summary>
    internal class CurrrentRowDataParser
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 原始数据偏移两位字节
        /// </summary>
        private const int BYTE_OFFSET = 2;

        /// <summary>
        /// DPS信道数量
        /// </summary>
        private const int MAX_DPS_CHANNEL_COUNT = 12;

        /// <summary>
        /// 序列号字节数
        /// </summary>
        private const int SQUENCE_BYTE_COUNT = 2;

        /// <summary>
        /// 解析当前监控数据
        /// </summary>
        /// <param name="rawData">原始数据</param>
        /// <returns></returns>
        internal CurrentMonitorReplyData Parse(byte[] rawData)
        {
            try
            {
                var data = new CurrentMonitorReplyData();
                int start = 0;
                // Layout: type at offset 0, original length at 2, original sequence number at 4,
                // and the payload from 6.
                data.ReplyType = this.ToUInt16(rawData, start);
                start += BYTE_OFFSET;
                data.OrgReplyLen = this.ToUInt16(rawData, start);
                start += BYTE_OFFSET;
                data.OrgSeqNumber = this.ToUInt16(rawData, start);
                start += BYTE_OFFSET;
                // The original length includes the 2-byte sequence number. For example, 0x000E
                // gives a 12-byte payload at offsets 6 to 17. A length below 2 gives a negative
                // array size and fails.
                data.OrgData = new byte[data.OrgReplyLen - SQUENCE_BYTE_COUNT];
                Array.Copy(rawData, start, data.OrgData, 0, data.OrgData.Length);
                // The type 1 block starts right after the payload. In that example, the current
                // length is at 18, the sequence number at 20, the alarm codes at 22, 24 and 26,
                // and the ranges at 28 to 39.
                if (data.ReplyType == 1)
                {
                    start += data.OrgData.Length;
                    data.CurrentReplyLen = this.ToUInt16(rawData, start);
                    start += BYTE_OFFSET;
                    data.CurrentSeqNumber = this.ToUInt16(rawData, start);
                    start += BYTE_OFFSET;
                    data.DpsOverVoltageAlarmCode = this.ToUInt16(rawData, start);
                    start += BYTE_OFFSET;
                    data.DpsUnderVoltageAlarmCode = this.ToUInt16(rawData, start);
                    start += BYTE_OFFSET;
                    data.DpsOverCurAlarmCode = this.ToUInt16(rawData, start);
                    start += BYTE_OFFSET;
                    data.DpsRanges = new byte[MAX_DPS_CHANNEL_COUNT];
                    Array.Copy(rawData, start, data.DpsRanges, 0, MAX_DPS_CHANNEL_COUNT);
                    start += MAX_DPS_CHANNEL_COUNT;
                    // The 12 voltage values take offsets 40 to 63 in the example, and the 12
                    // current values take 64 to 87, so that frame needs 88 bytes. CurrentReplyLen
                    // is read but never used to size anything.
                    data.DpsChannelVoltageAdc = new ushort[MAX_DPS_CHANNEL_COUNT];
                    for (int i = 0; i < MAX_DPS_CHANNEL_COUNT; i++)
                    {
                        data.DpsChannelVoltageAdc[i] = this.ToUInt16(rawData, start);
                        start += BYTE_OFFSET;
                    }

                    data.DpsChannelCurAdc = new ushort[MAX_DPS_CHANNEL_COUNT];
                    for (int i = 0; i < MAX_DPS_CHANNEL_COUNT; i++)
                    {
                        data.DpsChannelCurAdc[i] = this.ToUInt16(rawData, start);
                        start += BYTE_OFFSET;
                    }
                }

                return data;
            }
            catch (Exception ex)
            {
                // A frame that is too short makes Array.Copy throw; the frame is logged in hex
                // before the exception is rethrown.
                var message = "Receive format error,Receive=" + HexHelper.ToHexString(rawData);
                logger.Error(ex, message);
                throw ex;
            }
        }

        /// <summary>
        /// 解析数据
        /// </summary>
        /// <param name="value"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        private ushort ToUInt16(byte[] value, int startIndex)
        {
            //将返回值转换为ushort类型
            //先取出本次数据
            byte[] res = new byte[BYTE_OFFSET];
            Array.Copy(value, startIndex, res, 0, BYTE_OFFSET);
            // Reversing before BitConverter reads the two bytes as big-endian on a little-endian
            // machine; for example, 00 0E becomes 14.
            Array.Reverse(res);
            return BitConverter.ToUInt16(res, 0);
        }
    }
}
