// The host application's part, which is not rebuilt here: it creates the plugin, passes it each
// line read from standard input and prints each reply on its own line.
using System;
using System.Threading;
using CommunicatorClient_COM;

namespace Example
{
	internal class Observer : IMOCObserver
	{
		public void OnMessageFromMOC(string message)
		{
			Console.WriteLine(message);
		}
	}

	internal static class Program
	{
		private static void Main()
		{
			MOCPlugin plugin = new MOCPlugin();
			plugin.SetMOCObserver(new Observer());
			plugin.InitializePlugin();

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				plugin.SendMessageToMOC(line);
			}

			// Replies and invitation windows still pending arrive within a few seconds.
			Thread.Sleep(3000);
			plugin.DestroyPlugin();
		}
	}
}
