using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DeviceStandIn;
using Ixvotor.Core.Communicate.PCIE;
using Ixvotor.Core.Communicate.Tcp;
using Ixvotor.Core.Communicate.Udp;
using Xunit;

namespace Ixvotor.Core.Communicate.Tests
{
    /// <summary>
    /// Each link against the stand-in device.
    /// </summary>
    public class LinkTests : IDisposable
    {
        internal static readonly byte[] Command = { 0x0E, 0x0B, 0x01, 0x02 };
        private readonly DeviceServer _Device = new DeviceServer();

        /// <summary>
        /// Slot 3 appears in the dump file names and in the activity check below; the 2-second
        /// timeout bounds every wait on a silent peer.
        /// </summary>
        internal static CommunicateConfig Config(int port) => new CommunicateConfig
        {
            Name = "test",
            SlotNo = 3,
            RemoteIp = "127.0.0.1",
            RemotePort = port,
            ReceiveTimeout = TimeSpan.FromSeconds(2),
        };

        public void Dispose()
        {
            _Device.Dispose();
        }

        [Fact]
        public void TcpClientSendsAndReceives()
        {
            using var client = new TCPClient(Config(_Device.TcpPort));
            // Sending before Connect must fail at once with a plain Exception rather than wait out
            // a timeout.
            var notReady = Assert.Throws<Exception>(() => client.Send(Command));
            Assert.Contains("Not Ready To Send", notReady.Message);

            var inactive = new ManualResetEventSlim();
            // The handler is attached before Connect so the later inactive event cannot be missed,
            // and it reacts only to slot 3.
            client.CommunicateActiveChanged += (s, e) =>
            {
                if (!e.Active && e.SlotNo == 3)
                {
                    inactive.Set();
                }
            };
            client.Connect();
            Assert.True(client.IsConnected);
            Assert.Equal(Command, client.Send(Command));
            Assert.Equal(new byte[] { 7 }, client.Send(new byte[] { 7 }, TimeSpan.FromSeconds(1)));
            Assert.Equal(new[] { Command, new byte[] { 1, 2 } }, client.Send(new List<byte[]> { Command, new byte[] { 1, 2 } }));
            // A token cancelled before the call yields no replies at all, not a partial list.
            Assert.Empty(client.Send(new List<byte[]> { Command }, new CancellationToken(true)));

            client.Disconnect();
            Assert.False(client.IsConnected);
            // The inactive event may be raised off the test thread, so the test waits for it
            // rather than checking at once.
            Assert.True(inactive.Wait(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void LinksLetGoOfTheirEventLoops()
        {
            // Takes a free port and closes it again, so the connect that follows is refused.
            var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var config = Config(((IPEndPoint)closed.LocalEndpoint).Port);
            closed.Stop();
            // Slot 7 is used only here, so any thread named Slot-7 belongs to this failed client.
            config.SlotNo = 7;
            var failed = new TCPClient(config);
            failed.Connect();
            Assert.False(failed.IsConnected);
            // Thread names are read from /proc/self/task, so this check works only on Linux. A
            // failed connect must let its named event-loop threads end within 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => !Directory.GetDirectories("/proc/self/task")
                .Any(t => File.ReadAllText(t + "/comm").StartsWith("Slot-7")), TimeSpan.FromSeconds(5)));

            // A caller's context that never runs posted work, as on a UI thread blocked in Dispose.
            foreach (ICommunicate client in new ICommunicate[] { new TCPClient(Config(_Device.TcpPort)), new UdpClient(Config(_Device.UdpPort)) })
            {
                client.Connect();
                var disposing = new Thread(() =>
                {
                    SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                    client.Dispose();
                }) { IsBackground = true };
                disposing.Start();
                // Dispose must finish on a thread whose context drops every posted callback; if it
                // waited on posted work it would hang past the 10-second limit.
                Assert.True(disposing.Join(TimeSpan.FromSeconds(10)), client.ToString());
            }
        }

        /// <summary>
        /// Post discards the callback, so any continuation scheduled on this context never runs.
        /// </summary>
        private sealed class BlockedContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        [Fact]
        public void UdpClientWithCrcCheckReceivesReplies()
        {
            var config = Config(_Device.UdpPort);
            config.UDPCrcCheck = true;
            using var client = new UdpClient(config);
            client.Connect();
            Assert.True(client.IsConnected);
            Assert.Equal(Command, client.Send(Command));
            Assert.Equal(new[] { Command, new byte[] { 1 } }, client.Send(new List<byte[]> { Command, new byte[] { 1 } }));
        }

        [Fact]
        public void PcieClientSendsThroughTheBoard()
        {
            var client = new PCIEClient(2, new StandInTestBoard());
            // The board's own error text reaches the caller inside a TestBoardException.
            var error = Assert.Throws<TestBoardException>(() => client.Send(Command));
            Assert.Contains("board is not started", error.Message);

            // Connect starts the board and Dispose stops it, which clears IsConnected.
            client.Connect();
            Assert.True(client.IsConnected);
            Assert.Equal(Command, client.Send(Command));
            client.Dispose();
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void CurrentMonitoringUnwrapsRepliesAndReportsReadings()
        {
            var reports = new List<CurrentMonitorReplyData>();
            // The final true selects the newer framing, as IsNewProtocolMode confirms; each report
            // is added to the list through the callback.
            using var link = new CommunicateCurrentMonitoringDecorator(new TCPClient(Config(_Device.TcpPort)), reports.Add, true);
            link.Connect();
            Assert.True(link.IsNewProtocolMode);
            Assert.Equal(Command, link.Send(Command));
            Assert.Equal(new[] { new byte[] { 5 } }, link.Send(new List<byte[]> { new byte[] { 5 } }));

            // There is one report per command sent, and the second report carries sequence 2, so
            // numbering runs on from the single send into the list send.
            Assert.Equal(2, reports.Count);
            Assert.Equal(Command, reports[0].OrgData);
            Assert.Equal(0x0801, reports[0].DpsChannelVoltageAdc[1]);
            Assert.Equal(2, reports[1].CurrentSeqNumber);
        }

        [Fact]
        public void ByteListSendsSkipEmptyCommands()
        {
            using var client = new TCPClient(Config(_Device.TcpPort));
            client.Connect();
            Assert.Equal(Command, client.Send(new List<byte>(Command)));
            // The empty command is skipped rather than sent, so three commands give two replies.
            var replies = client.Send(new List<List<byte>> { new List<byte>(), new List<byte> { 1 }, new List<byte> { 2, 3 } });
            Assert.Equal(new[] { new byte[] { 1 }, new byte[] { 2, 3 } }, replies);
        }
    }
}
