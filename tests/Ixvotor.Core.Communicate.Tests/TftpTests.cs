/*
 * Runs a tftpd-hpa server on a loopback port as an xUnit class fixture shared by all tests, and
 * checks a TftpClientChannel against it. xUnit builds a new TftpTests for each test, so each test
 * gets its own channel and fresh progress and error lists, while all tests share one server
 * process and folder. The tests check byte-exact transfers in both directions, the progress
 * events, the server's error text and a cancelled token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Ixvotor.Core.Communicate.Tftp;
using Xunit;

namespace Ixvotor.Core.Communicate.Tests
{
    /// <summary>
    /// Debian's tftpd-hpa on a free port of 127.0.0.1, serving a temporary folder.
    /// </summary>
    public sealed class TftpServer : IDisposable
    {
        private readonly Process _Process;

        public string Folder { get; } = Directory.CreateTempSubdirectory("tftp-").FullName;
        public int Port { get; }

        public TftpServer()
        {
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // Binding to port 0 makes the OS pick a free UDP port; the socket is closed again
                // so tftpd can bind that port.
                probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                Port = ((IPEndPoint)probe.LocalEndPoint).Port;
            }
            // -L keeps tftpd in the foreground so this Process handle can kill it, and -c lets
            // uploads create new files such as up.bin.
            _Process = Process.Start("in.tftpd", $"-L -c -p -s -u root -a 127.0.0.1:{Port} {Folder}");
            // Waits up to 5000 ms for a UDP listener on the port, so tests don't send before the
            // server is bound.
            var listening = SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(t => t.Port == Port), 5000);
            Assert.True(listening, "in.tftpd did not start");
        }

        public void Dispose()
        {
            _Process.Kill();
            // Waits for the process to end before its served folder is deleted.
            _Process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class TftpTests : IClassFixture<TftpServer>
    {
        private readonly TftpServer _Server;
        private readonly TftpClientChannel _Channel;
        private readonly List<TftpTransferProgressEventArgs> _Progress = new List<TftpTransferProgressEventArgs>();
        private readonly List<string> _Errors = new List<string>();

        public TftpTests(TftpServer server)
        {
            _Server = server;
            _Channel = new TftpClientChannel("127.0.0.1", server.Port);
            _Channel.Progress += (s, e) => _Progress.Add(e);
            _Channel.Error += (s, e) => _Errors.Add(e.Message);
        }

        private static byte[] Content(int length)
        {
            // The i / 256 term makes each 256-byte run differ. For example, i = 300 gives 2100 + 1
            // = 2101, which truncates to 53.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        }

        [Fact]
        public void FilesMoveByteForByteBothWays()
        {
            var remote = Content(1500);
            File.WriteAllBytes(Path.Combine(_Server.Folder, "down.bin"), remote);
            var target = new MemoryStream();
            Assert.True(_Channel.Download("down.bin", target));
            Assert.Equal(remote, target.ToArray());
            // TFTP sends 512-byte blocks, so 1500 bytes arrive as 512, 512 and a short 476-byte
            // final block, giving three progress events.
            Assert.Equal(3, _Progress.Count);
            Assert.Equal(1500, _Progress.Last().TransferredBytes);
            Assert.Equal(1500, _Progress.Last().TotalBytes);

            _Progress.Clear();
            var local = Path.Combine(_Server.Folder, "local.bin");
            File.WriteAllBytes(local, Content(1024));
            Assert.True(_Channel.Upload("up.bin", local));
            Assert.Equal(Content(1024), File.ReadAllBytes(Path.Combine(_Server.Folder, "up.bin")));
            // 1024 bytes fill exactly two blocks, so an empty third block ends the upload. Its
            // progress event repeats 1024.
            Assert.Equal(new long[] { 512, 1024, 1024 }, _Progress.Select(t => t.TransferredBytes));
            Assert.Equal(1024, _Progress.Last().TotalBytes);
            Assert.True(_Channel.IsServerReady);
            Assert.Empty(_Errors);
        }

        [Fact]
        public void MissingFileFailsWithTheServersMessage()
        {
            Assert.False(_Channel.Download("missing.bin", new MemoryStream()));
            Assert.Contains("File not found", Assert.Single(_Errors));
            Assert.False(_Channel.IsServerReady);
        }

        [Fact]
        public void CancelledTokenFails()
        {
            File.WriteAllBytes(Path.Combine(_Server.Folder, "small.bin"), Content(10));
            // The token is already cancelled, so the download fails and raises exactly one Error
            // event.
            Assert.False(_Channel.Download("small.bin", new MemoryStream(), token: new CancellationToken(true)));
            Assert.Single(_Errors);
        }
    }
}
