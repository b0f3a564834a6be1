// Stand-in for the test controller board: no board can be had here. One link's firmware side, as
// the library's clients expect it. The board has no firmware to run the commands, so each reply is
// the command's own bytes; the current-monitoring readings are simple computed values, not
// measurements.
using System;
using System.Collections.Generic;
using System.IO;
using Ixvotor.Core.Common;

namespace DeviceStandIn
{
    public sealed class DeviceLink
    {
        private static readonly byte[] MonitorProbe = { 0x0E, 0x48 };
        private const int MonitorChannels = 12;

        private bool _Monitoring;
        private ushort _BlockSeq;

        /// <summary>
        /// The reply bytes for a command: 0E 48 answers 01 and turns monitoring on for this link;
        /// from then on every reply is wrapped in the type-1 frame.
        /// </summary>
        public byte[] Answer(byte[] command, uint seq)
        {
            var isProbe = command.AsSpan().SequenceEqual(MonitorProbe);
            var reply = isProbe ? new byte[] { 0x01 } : command;
            if (_Monitoring)
            {
                reply = WrapMonitoring(reply, seq);
            }
            _Monitoring |= isProbe;
            return reply;
        }

        private byte[] WrapMonitoring(byte[] reply, uint seq)
        {
            _BlockSeq++;
            var frame = new List<byte>();
            AddUInt16(frame, 1);
            AddUInt16(frame, reply.Length + 2);
            AddUInt16(frame, (int)(seq & 0xFFFF));
            frame.AddRange(reply);
            AddUInt16(frame, 4 + 6 + MonitorChannels * 5);
            AddUInt16(frame, _BlockSeq);
            AddUInt16(frame, 0);
            AddUInt16(frame, 0);
            AddUInt16(frame, 0);
            for (int i = 0; i < MonitorChannels; i++)
            {
                frame.Add(1);
            }
            for (int i = 0; i < MonitorChannels; i++)
            {
                AddUInt16(frame, 0x0800 + i);
            }
            for (int i = 0; i < MonitorChannels; i++)
            {
                AddUInt16(frame, (_BlockSeq * 0x10 + i) & 0xFFFF);
            }
            return frame.ToArray();
        }

        /// <summary>
        /// [u16 m + 6][sequence][u16 m + 2][status 01 01 or FF FF][m reply bytes][CRC16 of them].
        /// </summary>
        public static byte[] TcpReply(uint seq, bool commandCrcOk, byte[] reply)
        {
            var frame = new List<byte>();
            AddUInt16(frame, reply.Length + 6);
            AddUInt32(frame, seq);
            AddUInt16(frame, reply.Length + 2);
            AddStatus(frame, commandCrcOk);
            frame.AddRange(reply);
            AddUInt16(frame, CRC.CRC16_CCITT(reply, 0));
            return frame.ToArray();
        }

        /// <summary>
        /// [u16 little-endian 4 + m + 2][sequence][00 00 status][m reply bytes][CRC16 of the
        /// command received].
        /// </summary>
        public static byte[] UdpReply(uint seq, bool commandCrcOk, byte[] reply, ushort commandCrc)
        {
            var frame = new List<byte>();
            frame.AddRange(BitConverter.GetBytes((ushort)(4 + reply.Length + 2)));
            AddUInt32(frame, seq);
            AddUInt16(frame, 0);
            AddStatus(frame, commandCrcOk);
            frame.AddRange(reply);
            AddUInt16(frame, commandCrc);
            return frame.ToArray();
        }

        /// <summary>
        /// Reads one request frame off a TCP stream: the 6-byte head, then the length it gives.
        /// </summary>
        public static byte[] ReadRequest(Stream stream)
        {
            var head = new byte[6];
            stream.ReadExactly(head);
            var frame = new byte[6 + (head[0] << 8 | head[1])];
            head.CopyTo(frame, 0);
            stream.ReadExactly(frame.AsSpan(6));
            return frame;
        }

        /// <summary>
        /// Splits a request [u16 n + 2][u32 sequence][n command bytes][CRC16] and checks its CRC.
        /// </summary>
        public static (uint seq, byte[] command, bool crcOk, ushort crc) ParseRequest(byte[] frame)
        {
            var seq = (uint)(frame[2] << 24 | frame[3] << 16 | frame[4] << 8 | frame[5]);
            var command = frame.AsSpan(6, (frame[0] << 8 | frame[1]) - 2).ToArray();
            var crc = CRC.CRC16_CCITT(command, 0);
            var sent = frame[6 + command.Length] << 8 | frame[7 + command.Length];
            return (seq, command, crc == sent, crc);
        }

        private static void AddStatus(List<byte> frame, bool ok)
        {
            AddUInt16(frame, ok ? 0x0101 : 0xFFFF);
        }

        private static void AddUInt16(List<byte> frame, int value)
        {
            frame.Add((byte)(value >> 8));
            frame.Add((byte)value);
        }

        private static void AddUInt32(List<byte> frame, uint value)
        {
            AddUInt16(frame, (int)(value >> 16));
            AddUInt16(frame, (int)(value & 0xFFFF));
        }
    }
}
