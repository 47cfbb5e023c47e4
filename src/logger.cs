using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CommunicatorClient_COM
{
	/// <summary>
	/// Appends one line a message to MOCPlugin.log beside the plugin's assembly: the time, the
	/// thread and the calling method's name, then the message.
	/// </summary>
	internal static class Logger
	{
		private static string m_logPath = Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "MOCPlugin.log");
		private static object m_logLock = new object();

		public static void Filelog(string message, [CallerMemberName] string caller = "")
		{
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Thread.CurrentThread.ManagedThreadId + "] " + caller + ": " + message + Environment.NewLine;
			lock (m_logLock)
			{
				File.AppendAllText(m_logPath, line);
			}
		}
	}
}
