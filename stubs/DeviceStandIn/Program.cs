// Stand-in for the test controller board: no board can be had here.
// dotnet run --project stubs/DeviceStandIn -- <tcpPort> <udpPort>
using System;
using System.Threading;
using DeviceStandIn;

var tcpPort = args.Length > 0 ? int.Parse(args[0]) : 0;
var udpPort = args.Length > 1 ? int.Parse(args[1]) : 0;
using var server = new DeviceServer(tcpPort, udpPort);
Console.WriteLine($"Device stand-in on 127.0.0.1, TCP {server.TcpPort}, UDP {server.UdpPort}; Ctrl+C stops it.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
