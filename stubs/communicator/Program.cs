// Stand-in for the Communicator client's process, which can't be had here. Its process is named
// communicator, and while it runs it holds a TCP connection to a listener of its own on loopback
// port 5061, as the signed-in client holds one to its server, until it is stopped.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Communicator
{
	internal static class Program
	{
		private const int SERVER_PORT = 5061;

		private static void Main()
		{
			TcpListener server = new TcpListener(IPAddress.Loopback, SERVER_PORT);
			server.Start();
			TcpClient connection = new TcpClient();
			connection.Connect(IPAddress.Loopback, SERVER_PORT);
			TcpClient accepted = server.AcceptTcpClient();
			Console.WriteLine("communicator stand-in: connected to port " + SERVER_PORT);
			Thread.Sleep(Timeout.Infinite);
			GC.KeepAlive(connection);
			GC.KeepAlive(accepted);
		}
	}
}
