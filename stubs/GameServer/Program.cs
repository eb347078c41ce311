// Console start of the GameServer stand-in (see GameServer.cs): GameServer [tcpPort] [udpPort]
// [address]; 0 or nothing takes a free port, the address defaults to 127.0.0.1. Runs until its
// standard input ends.
using System;
using System.Net;

namespace Stubs
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int tcpPort = args.Length > 0 ? int.Parse(args[0]) : 0;
			int udpPort = args.Length > 1 ? int.Parse(args[1]) : 0;
			IPAddress address = args.Length > 2 ? IPAddress.Parse(args[2]) : IPAddress.Loopback;
			using (GameServer server = new GameServer(tcpPort, udpPort, address)) {
				server.Log = Console.WriteLine;
				Console.WriteLine("GameServer stand-in: tcp {0}:{1}, udp {0}:{2} (data port {3}); end of input stops it.",
					address, server.TcpPort, server.UdpPort, server.DataPort);
				while (Console.ReadLine() != null) {
				}
			}
			return 0;
		}
	}
}
