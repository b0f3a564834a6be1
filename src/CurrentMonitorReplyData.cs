/*
 * Holds one parsed reply from CurrrentRowDataParser: the original reply's length, sequence number
 * and payload, plus for type 1 the alarm codes, ranges and per-channel ADC values. ToString prints
 * every field as hex for logging.
 */
using System;
using System.Linq;
using System.Text;
using Ixvotor.Core.Common;

namespace Ixvotor.Core.Communicate
{
    /// <summary>
    /// 电流监控反馈数据对象
    /// </summary>
    public class CurrentMonitorReplyData
    {
        /// <summary>
        /// 回复类型，0x0000 自动上报值，0x0001 自动监控一条当前指令
        /// </summary>
        public ushort ReplyType { get; set; }
        /// <summary>
        /// 原始回复类型数据长度，常规用，0x000E
        /// </summary>
        public ushort OrgReplyLen { get; set; }
        /// <summary>
        /// 原始回复类型指令的序列号，常规用，0x0001-0xFFFF
        /// </summary>
        public ushort OrgSeqNumber { get; set; }
        /// <summary>
        /// 原始回复类型数据参数，与传统数据完全一致
        /// </summary>
        public byte[] OrgData { get; set; }
        /// <summary>
        /// 电流值回复数据类型数据长度
        /// </summary>
        public ushort CurrentReplyLen { get; set; }
        /// <summary>
        /// 电流值回复数据类型序列号
        /// </summary>
        public ushort CurrentSeqNumber { get; set; }
        /// <summary>
        /// DPS过电压告警码
        /// </summary>
        public ushort DpsOverVoltageAlarmCode { get; set; }
        /// <summary>
        /// DPS低电压告警码
        /// </summary>
        public ushort DpsUnderVoltageAlarmCode { get; set; }
        /// <summary>
        /// DPS过流告警码
        /// </summary>
        public ushort DpsOverCurAlarmCode { get; set; }
        /// <summary>
        /// DPS各通道的工作量程
        /// </summary>
        public byte[] DpsRanges { get; set; }
        /// <summary>
        /// DPS各通道的当前电压ADC值
        /// </summary>
        public ushort[] DpsChannelVoltageAdc { get; set; }
        /// <summary>
        /// DPS各通道的当前电流ADC值
        /// </summary>
        public ushort[] DpsChannelCurAdc { get; set; }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The parser assembles each value from big-endian wire bytes. On a little-endian
            // machine, GetBytes yields the low byte first, so reversing it prints the value in
            // wire order; for example, OrgReplyLen 14 prints as the bytes 00 0E.
            byte[] bytes = BitConverter.GetBytes(this.ReplyType).Reverse().ToArray();
            sb.AppendLine("ReplyType=" + HexHelper.ToHexString(bytes));
            bytes = BitConverter.GetBytes(this.OrgReplyLen).Reverse().ToArray();
            sb.AppendLine("OrgReplyLen=" + HexHelper.ToHexString(bytes));
            bytes = BitConverter.GetBytes(this.OrgSeqNumber).Reverse().ToArray();
            sb.AppendLine("OrgSeqNumber=" + HexHelper.ToHexString(bytes));
            // OrgData is already in wire order, so it is printed without reversing.
            sb.AppendLine("OrgData=" + HexHelper.ToHexString(this.OrgData));
            bytes = BitConverter.GetBytes(this.CurrentReplyLen).Reverse().ToArray();
            sb.AppendLine("CurrentReplyLen=" + HexHelper.ToHexString(bytes));
            bytes = BitConverter.GetBytes(this.CurrentSeqNumber).Reverse().ToArray();
            sb.AppendLine("CurrentSeqNumber=" + HexHelper.ToHexString(bytes));
            bytes = BitConverter.GetBytes(this.DpsOverVoltageAlarmCode).Reverse().ToArray();
            sb.AppendLine("DpsOverVoltageAlarmCode=" + HexHelper.ToHexString(bytes));
            bytes = BitConverter.GetBytes(this.DpsUnderVoltageAlarmCode).Reverse().ToArray();
            sb.AppendLine("DpsUnderVoltageAlarmCode=" + HexHelper.ToHexString(bytes));
            bytes = BitConverter.GetBytes(this.DpsOverCurAlarmCode).Reverse().ToArray();
            sb.AppendLine("DpsOverCurAlarmCode=" + HexHelper.ToHexString(bytes));
            // The array fields are set only for type 1 replies, so a type 0 reply prints them empty.
            sb.AppendLine("DpsRanges=" + HexHelper.ToHexString(this.DpsRanges));
            sb.Append("DpsChannelVoltageAdc=");
            // The null guard lets a type 0 reply print an empty list instead of failing on the
            // missing arrays.
            foreach (var d in DpsChannelVoltageAdc ?? Array.Empty<ushort>())
            {
                // Each ADC value is reversed the same way as the scalar fields, so the twelve
                // values print one after another in wire byte order.
                bytes = BitConverter.GetBytes(d).Reverse().ToArray();
                sb.Append(HexHelper.ToHexString(bytes));
            }
            sb.AppendLine();

            sb.Append("DpsChannelCurAdc=");
            // The current ADC values get the same null guard and reversing as the voltage values
            // above.
            foreach (var d in DpsChannelCurAdc ?? Array.Empty<ushort>())
            {
                bytes = BitConverter.GetBytes(d).Reverse().ToArray();
                sb.Append(HexHelper.ToHexString(bytes));
            }
            sb.AppendLine();

            return sb.ToString();
        }
    }
}
