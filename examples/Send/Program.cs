// Sends hex commands over one link and prints each reply in hex.
// dotnet run --project examples/Send -- tcp|udp <ip> <port> <hex command>... [--monitor] [--dump <folder>]
// dotnet run --project examples/Send -- pcie <hex command>... [--monitor] [--dump <folder>]   (on the stand-in board)
// dotnet run --project examples/Send -- tftp get|put <ip> <port> <remote file> <local file>
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceStandIn;
using Ixvotor.Core.Common;
using Ixvotor.Core.Communicate;
using Ixvotor.Core.Communicate.Dump;
using Ixvotor.Core.Communicate.PCIE;
using Ixvotor.Core.Communicate.Tcp;
using Ixvotor.Core.Communicate.Tftp;
using Ixvotor.Core.Communicate.Udp;

// The tftp form is matched before any flag parsing and needs exactly six arguments. A --monitor or
// --dump after it falls through to the usage check below, because tftp is not one of the accepted
// modes.
if (args.Length == 6 && args[0] == "tftp" && (args[1] == "get" || args[1] == "put"))
{
    var tftp = new TftpClientChannel(args[2], int.Parse(args[3]));
    tftp.Progress += (s, e) => Console.WriteLine($"{e.TransferredBytes} of {e.TotalBytes?.ToString() ?? "?"} bytes");
    tftp.Error += (s, e) => Console.Error.WriteLine(e.Message);
    // Download writes the server's args[4] to the local file args[5], and Upload sends the local
    // args[5] as args[4]. The exit code is 1 when the channel reports failure.
    var moved = args[1] == "get" ? tftp.Download(args[4], args[5]) : tftp.Upload(args[4], args[5]);
    return moved ? 0 : 1;
}

var list = args.ToList();
// List.Remove drops only the first --monitor and tells whether one was there.
var monitor = list.Remove("--monitor");
string dumpFolder = null;
var dumpIndex = list.IndexOf("--dump");
// A trailing --dump with no folder stays in the list, is then read as a hex command, and is
// rejected.
if (dumpIndex >= 0 && dumpIndex + 1 < list.Count)
{
    dumpFolder = list[dumpIndex + 1];
    list.RemoveRange(dumpIndex, 2);
}

var mode = list.FirstOrDefault();
var firstCommand = mode == "pcie" ? 1 : 3;
if (!new[] { "tcp", "udp", "pcie" }.Contains(mode) || list.Count <= firstCommand)
{
    Console.Error.WriteLine("usage: Send tcp|udp <ip> <port> <hex command>... | pcie <hex command>... [--monitor] [--dump <folder>] | tftp get|put <ip> <port> <remote file> <local file>");
    return 2;
}

var commands = new List<byte[]>();
foreach (var hex in list.Skip(firstCommand))
{
    try
    {
        // Convert.FromHexString throws FormatException on an odd length or a non-hex character. An
        // empty argument gives an empty command.
        commands.Add(Convert.FromHexString(hex));
    }
    catch (FormatException)
    {
        Console.Error.WriteLine($"Not a hex command: {hex}");
        return 2;
    }
}

try
{
    using var channel = new SocketDumpChannel();
    var config = new CommunicateConfig { Name = "Send", SlotNo = 1 };
    if (mode != "pcie")
    {
        config.RemoteIp = list[1];
        config.RemotePort = int.Parse(list[2]);
    }
    if (dumpFolder != null)
    {
        config.SocketDumper = new SocketDumpToFile(config.SlotNo, SocketDumpMode.Duplex, SocketDumpData.All, mode, dumpFolder);
        channel.Attach(config.SocketDumper);
    }

    ICommunicate link = mode switch
    {
        "tcp" => new TCPClient(config),
        "udp" => new UdpClient(config),
        _ => new PCIEClient(config.SlotNo, new StandInTestBoard()),
    };
    if (monitor)
    {
        // The decorator wraps the chosen link, so Connect, Send and Disconnect below all go
        // through it. Its reports are written with no added newline.
        link = new CommunicateCurrentMonitoringDecorator(link, report => Console.Write(report), true);
    }

    // The stage calls bracket connecting, sending and completion on the channel that any dumper
    // was attached to.
    channel.StageChanged(CommunicateStage.Connect);
    link.Connect();
    channel.StageChanged(CommunicateStage.Loop);
    // All commands go to Send at once, and each reply it yields is printed as space-separated
    // upper-case hex.
    foreach (var reply in link.Send(commands))
    {
        Console.WriteLine(reply.ByteToHexStr(true));
    }
    channel.StageChanged(CommunicateStage.Completed);
    link.Disconnect();
    return 0;
}
catch (Exception e)
{
    // A bad port, a connect failure or a send failure ends here with exit code 1. Disconnect is
    // then skipped, and only the channel is disposed by its using.
    Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
    return 1;
}
