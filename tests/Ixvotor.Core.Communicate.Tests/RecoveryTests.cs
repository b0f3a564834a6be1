/*
 * Checks how the TCP and UDP clients resend, give up and reconnect. Each case runs against its own
 * ScriptedPeer, whose script builds, withholds or spoils replies. The peer counts the frames the
 * client sent and the connections it made, so each rule is checked as an exact number.
 */
using System;
using System.Collections.Generic;
using DeviceStandIn;
using Ixvotor.Core.Common;
using Ixvotor.Core.Communicate.Tcp;
using Ixvotor.Core.Communicate.Udp;
using Xunit;

namespace Ixvotor.Core.Communicate.Tests
{
    /// <summary>
    /// The links' resend rules against a peer that misbehaves on purpose.
    /// </summary>
    public class RecoveryTests
    {

        /// <summary>
        /// Sends the commands in turn and stops at the first exception, returning that exception
        /// with the replies gathered so far. The peer is disposed on return, but its counters stay
        /// readable.
        /// </summary>
        private static (List<byte[]> replies, Exception error, ScriptedPeer peer) Run(bool tcp, Action<CommunicateConfig> setup,
            Func<uint, byte[], int, byte[]> script, params byte[][] commands)
        {
            using var peer = new ScriptedPeer(tcp, script);
            var config = LinkTests.Config(peer.Port);
            setup(config);
            using ICommunicate client = tcp ? new TCPClient(config) : new UdpClient(config);
            client.Connect();
            var replies = new List<byte[]>();
            try
            {
                foreach (var command in commands)
                {
                    replies.Add(client.Send(command));
                }
                return (replies, null, peer);
            }
            catch (Exception e)
            {
                return (replies, e, peer);
            }
        }

        [Fact]
        public void TcpStatusAndSequenceErrors()
        {
            // Every reply fails its CRC. With a resend count of 2 the TCP client sends 3 frames,
            // the first plus two resends, and then throws.
            var crc = Run(true, c => c.CrcErrorResendCount = 2, (seq, cmd, n) => DeviceLink.TcpReply(seq, false, new byte[0]), LinkTests.Command);
            Assert.IsType<CrcErrorException>(crc.error);
            Assert.Equal(3, crc.peer.Requests);

            var status = Run(true, c => c.CrcErrorResendCount = 2, (seq, cmd, n) =>
            {
                var reply = DeviceLink.TcpReply(seq, true, cmd);
                // Byte 9 of an otherwise good reply is changed. The client reports this as
                // UnexpectedCrcException without resending, so the peer sees a single request.
                reply[9] = 0x02;
                return reply;
            }, LinkTests.Command);
            Assert.IsType<UnexpectedCrcException>(status.error);
            Assert.Equal(1, status.peer.Requests);

            var seqNo = Run(true, c => { }, (seq, cmd, n) => DeviceLink.TcpReply(seq + 1, true, cmd), LinkTests.Command);
            // The first request carries sequence 1 and the reply claims 2, which the exception
            // exposes as RecvSeqNo.
            Assert.Equal(2u, Assert.IsType<UnexpectedSeqNoException>(seqNo.error).RecvSeqNo);
        }

        [Fact]
        public void TcpSilenceIsResentThenTimesOutOrReconnects()
        {
            var silent = Run(true, c =>
            {
                c.TimeoutRetransmissionRetry = 2;
                c.ReceiveTimeout = TimeSpan.FromMilliseconds(200);
            }, (seq, cmd, n) => null, LinkTests.Command);
            // With two timeout retries the silent peer receives 3 frames, all on one connection,
            // before the TimeoutException.
            Assert.IsType<TimeoutException>(silent.error);
            Assert.Equal(3, silent.peer.Requests);
            Assert.Equal(1, silent.peer.Connections);

            var reconnect = Run(true, c =>
            {
                c.TimeoutRetransmissionRetry = 1;
                c.TimeoutReconnect = true;
            }, (seq, cmd, n) => n == 1 ? null : DeviceLink.TcpReply(seq, true, cmd), LinkTests.Command);
            // The first frame goes unanswered. With one retry and reconnect on, the resend goes
            // out over a second connection and gets its reply.
            Assert.Null(reconnect.error);
            Assert.Equal(LinkTests.Command, reconnect.replies[0]);
            Assert.Equal(2, reconnect.peer.Connections);
        }

        [Fact]
        public void ResendNextPktResendsListedCommandsOnly()
        {
            // The script answers a command only the second time it sees it, so any reply proves
            // the client resent that command.
            var seen = new HashSet<string>();
            byte[] unlisted = { 0x01, 0x02 }, listed = { 0x0E, 0x03, 0x07 };
            var run = Run(true, c =>
            {
                c.TimeoutRetransmissionRetry = 1;
                c.ResendNextPkt = true;
            }, (seq, cmd, n) => seen.Add(cmd.ByteToHexStr(false)) ? null : DeviceLink.TcpReply(seq, true, cmd), unlisted, listed);
            Assert.Null(run.error);
            // The unlisted command is not resent after its timeout and gives an empty reply
            // instead of an error. The listed 0E 03 command is resent and answered, so the peer
            // sees 3 requests in all.
            Assert.Empty(run.replies[0]);
            Assert.Equal(listed, run.replies[1]);
            Assert.Equal(3, run.peer.Requests);
        }

        [Fact]
        public void UdpCrcErrorsAndTimeoutsKeepTheirCounts()
        {
            var status = Run(false, c => c.CrcErrorResendCount = 2, (seq, cmd, n) => DeviceLink.UdpReply(seq, false, new byte[0], 0), LinkTests.Command);
            Assert.IsType<CrcErrorException>(status.error);
            // Unlike TCP, a UDP resend count of 2 means 2 frames in all.
            Assert.Equal(2, status.peer.Requests);

            Func<uint, byte[], int, byte[]> wrongCrc = (seq, cmd, n) => DeviceLink.UdpReply(seq, true, cmd, 0x1234);
            var checkedCrc = Run(false, c =>
            {
                c.UDPCrcCheck = true;
                c.CrcErrorResendCount = 3;
            }, wrongCrc, LinkTests.Command);
            Assert.IsType<CrcErrorException>(checkedCrc.error);
            // With UDPCrcCheck on, a reply CRC of 0x1234 is rejected until 3 frames have gone out.
            Assert.Equal(3, checkedCrc.peer.Requests);
            // Without UDPCrcCheck the same wrong CRC is accepted and the command comes back.
            Assert.Equal(LinkTests.Command, Run(false, c => { }, wrongCrc, LinkTests.Command).replies[0]);

            var silent = Run(false, c =>
            {
                c.TimeoutRetransmissionRetry = 3;
                c.ReceiveTimeout = TimeSpan.FromMilliseconds(200);
            }, (seq, cmd, n) => null, LinkTests.Command);
            Assert.IsType<TimeoutException>(silent.error);
            // Over UDP, three timeout retries also mean 3 frames in all, whereas TCP sends one
            // more than its retry count.
            Assert.Equal(3, silent.peer.Requests);
        }
    }
}
