/*
 * Drives real TCP and UDP clients against a DeviceServer and checks what the socket dumpers
 * record. Hex lines go to files split by stage and direction, raw payloads go to a memory cache,
 * and a stats report is written per stage. xUnit builds a new instance for each test, so each test
 * gets its own device ports and its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using DotNetty.Buffers;
using Ixvotor.Core.Communicate.Dump;
using Ixvotor.Core.Communicate.Tcp;
using Ixvotor.Core.Communicate.Udp;
using Xunit;

namespace Ixvotor.Core.Communicate.Tests
{
    public class DumpTests : IDisposable
    {
        private readonly DeviceServer _Device = new DeviceServer();
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "dump-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            _Device.Dispose();
            if (Directory.Exists(_Folder))
            {
                Directory.Delete(_Folder, true);
            }
        }

        /// <summary>
        /// Requires exactly one matching file, so a stray second file for the same stage and
        /// direction fails the test.
        /// </summary>
        private string[] Lines(string pattern)
        {
            return File.ReadAllLines(Assert.Single(Directory.GetFiles(_Folder, pattern)));
        }

        [Fact]
        public void TcpTrafficLandsInOneFilePerStageAndDirection()
        {
            var channel = new SocketDumpChannel();
            var config = LinkTests.Config(_Device.TcpPort);
            config.SocketDumper = new SocketDumpToFile(config.SlotNo, SocketDumpMode.Duplex, SocketDumpData.Flow, "Tcp", _Folder);
            channel.Attach(config.SocketDumper);
            // The channel looks dumpers up by slot number; slot 9 has none attached.
            Assert.Same(config.SocketDumper, channel.Get(config.SlotNo));
            Assert.Null(channel.Get(9));

            using (var client = new TCPClient(config))
            {
                // Traffic sent after the Connect stage change is expected in files named
                // Initialize, not Connect.
                channel.StageChanged(CommunicateStage.Connect);
                client.Connect();
                client.Send(LinkTests.Command);
                channel.StageChanged(CommunicateStage.Loop);
                client.Send(new byte[] { 0x05 });
            }
            channel.Dispose();

            // Four files in all: one send file and one receive file for each of the two stages.
            Assert.Equal(4, Directory.GetFiles(_Folder).Length);
            // The sent frame is length 6, sequence 1, the command and its CRC; the received line
            // carries the same sequence number and echoes the command.
            Assert.Equal(new[] { "00 06 00 00 00 01 0E 0B 01 02 BD 2E" }, Lines("Tcp_Slot_3_Initialize_Send_*.txt"));
            Assert.Equal(new[] { "00 0A 00 00 00 01 00 06 01 01 0E 0B 01 02 BD 2E" }, Lines("Tcp_Slot_3_Initialize_Recv_*.txt"));
            Assert.Single(Lines("Tcp_Slot_3_Loop_Send_*.txt"));
            // The sequence number carries on to 2 across the stage change.
            Assert.StartsWith("00 07 00 00 00 02 00 03 01 01 05", Assert.Single(Lines("Tcp_Slot_3_Loop_Recv_*.txt")));
        }

        [Fact]
        public void UdpTrafficIsKeptInMemory()
        {
            var dumper = new SocketDumpToMemory(3);
            var config = LinkTests.Config(_Device.UdpPort);
            config.SocketDumper = dumper;
            using var client = new UdpClient(config);
            client.Connect();
            client.Send(LinkTests.Command);
            // The cache holds payloads without frame headers: one for the send and one for the
            // reply, both equal to the command.
            Assert.Equal(new[] { LinkTests.Command, LinkTests.Command }, dumper.ReadCache());

            var afterHeader = Unpooled.WrappedBuffer(new byte[] { 0, 2, 7, 8 });
            // Skipping the 2-byte header moves the reader index to 2, so only the readable bytes 7
            // and 8 should be cached.
            afterHeader.SkipBytes(2);
            dumper.LogSend(afterHeader);
            Assert.Equal(new byte[] { 7, 8 }, dumper.ReadCache().Last.Value);
        }

        [Fact]
        public void StatsReportIsWrittenOnCompleted()
        {
            var channel = new SocketDumpChannel();
            var config = LinkTests.Config(_Device.TcpPort);
            config.SocketDumper = new SocketStatsDumper(config.SlotNo, "Tcp", _Folder);
            channel.Attach(config.SocketDumper);
            using var client = new TCPClient(config);
            client.Connect();
            channel.StageChanged(CommunicateStage.Loop);
            client.Send(LinkTests.Command);
            client.Send(LinkTests.Command);
            // The sleep makes the Loop stage last at least 100 ms, which is the lower bound
            // checked below on the report's second field.
            Thread.Sleep(100);
            channel.StageChanged(CommunicateStage.Completed);

            var loop = Lines("Tcp_Slot_3_stats_*.txt").Single(t => t.StartsWith(" Loop")).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Assert.InRange(double.Parse(loop[1]), 100, 2000);
            // The last field counts the two sends made during the Loop stage.
            Assert.Equal("2", loop.Last());
        }
    }
}
