// Stand-in for the Siemens S7 PLC: listens on loopback at the port given on the command line.
using PlcSimulator;

var port = args.Length > 0 ? int.Parse(args[0]) : 10102;
using var server = new PlcServer(port);
Console.WriteLine($"PLC 模拟器监听端口 {server.Port}");
await Task.Delay(Timeout.Infinite);
