using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace CommunicatorClient_COM
{
	internal static class Utils
	{
		/// <summary>
		/// Timers launched and not yet fired, kept here so that none is collected before it fires.
		/// </summary>
		private static ArrayList m_Timers = new ArrayList();

		/// <summary>
		/// True when a process runs under one of the names; a name's ".exe" is left out, as the
		/// system names processes without it.
		/// </summary>
		public static bool IsSomeProcessRunning(string[] processNames)
		{
			foreach (string processName in processNames)
			{
				Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
				if (processes.Length > 0)
				{
					return true;
				} // if
			} // foreach
			return false;
		} // IsSomeProcessRunning

		public static string GetMachineOS()
		{
			return RuntimeInformation.OSDescription;
		} // GetMachineOS

		public static bool IsInvalidString(string text)
		{
			return ((text == null) || (text.Trim().Length == 0));
		} // IsInvalidString

		public static bool IsArrayWithSomeInvalidString(string[] texts)
		{
			foreach (string text in texts)
			{
				if (IsInvalidString(text))
				{
					return true;
				} // if
			} // foreach
			return false;
		} // IsArrayWithSomeInvalidString

		/// <summary>
		/// "alice@example.com" gives "alice".
		/// </summary>
		public static string GetLoginFromSigninName(string signinName)
		{
			int idx = signinName.IndexOf("@");
			return (idx < 0) ? signinName : signinName.Substring(0, idx);
		} // GetLoginFromSigninName

		/// <summary>
		/// "alice@example.com" gives "example.com".
		/// </summary>
		public static string GetServerFromSigninName(string signinName)
		{
			int idx = signinName.IndexOf("@");
			return (idx < 0) ? "" : signinName.Substring(idx + 1);
		} // GetServerFromSigninName

		/// <summary>
		/// Removes one double quote at the beginning and one at the end of the trimmed text.
		/// </summary>
		public static string RemoveQuotesBeginEnd(string text)
		{
			string result = text.Trim();
			if (result.StartsWith("\""))
			{
				result = result.Substring(1);
			} // if
			if (result.EndsWith("\""))
			{
				result = result.Substring(0, result.Length - 1);
			} // if
			return result;
		} // RemoveQuotesBeginEnd

		/// <summary>
		/// True when an established TCP connection goes to one of these remote ports.
		/// </summary>
		public static bool IsProcessTcpConnectedToPort(int[] ports)
		{
			foreach (TcpConnectionInformation connection in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
			{
				if ((connection.State == TcpState.Established) && (Array.IndexOf(ports, connection.RemoteEndPoint.Port) >= 0))
				{
					return true;
				} // if
			} // foreach
			return false;
		} // IsProcessTcpConnectedToPort

		/// <summary>
		/// Runs the callback once, on a pool thread, after that many milliseconds.
		/// </summary>
		public static void LaunchThreadTimer(TimerCallback callback, int dueTime)
		{
			Timer timer = null;
			timer = new Timer(delegate (object state)
			{
				lock (m_Timers)
				{
					m_Timers.Remove(timer);
				}
				timer.Dispose();
				callback(state);
			}, null, Timeout.Infinite, Timeout.Infinite);

			lock (m_Timers)
			{
				m_Timers.Add(timer);
			}
			timer.Change(dueTime, Timeout.Infinite);
		} // LaunchThreadTimer
	}
}
