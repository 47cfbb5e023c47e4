using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using CommunicatorClient_COM;
using Xunit;

// The tests share the communicator process, its port and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommunicatorClient_COM.Tests
{
	/// <summary>
	/// Plays the host for one test: a state file, the plugin with this test as its observer, the
	/// communicator stand-in's process when started, the console output and the log written since.
	/// </summary>
	public abstract class PluginTest : IMOCObserver, IDisposable
	{
		protected const string ALICE_ONLINE = "alice@example.com|Doe, Alice|ONLINE";
		protected const string CONTACTS = "bob@example.com|Roe, Bob|ONLINE\ncarol@example.com|Carol|BUSY\ndave@example.com|Dave|AWAY\nerin@example.com|Erin|ON_THE_PHONE\nfrank@example.com|Frank|OFFLINE";

		protected MOCPlugin m_plugin = new MOCPlugin();
		protected List<string> m_replies = new List<string>();

		private string m_statePath = Path.GetTempFileName();
		private string m_logPath = Path.Combine(Path.GetDirectoryName(typeof(MOCPlugin).Assembly.Location), "MOCPlugin.log");
		private int m_logStart = 0;
		private StringWriter m_output = new StringWriter();
		private TextWriter m_console = Console.Out;
		private Process m_communicator = null;

		protected PluginTest()
		{
			Environment.SetEnvironmentVariable("COMMUNICATOR_STATE", m_statePath);
			WriteState(ALICE_ONLINE + "\n" + CONTACTS);
			m_logStart = File.Exists(m_logPath) ? File.ReadAllText(m_logPath).Length : 0;
			Console.SetOut(m_output);
		}

		public void OnMessageFromMOC(string message)
		{
			lock (m_replies)
			{
				m_replies.Add(message);
			}
		}

		public void Dispose()
		{
			// A window that the test opened closes two seconds later, and its line stays out of the next test.
			WaitFor(delegate { return Regex.Matches(Output(), "window \\d+ to ").Count == Regex.Matches(Output(), "window \\d+ closed").Count; });
			m_plugin.DestroyPlugin();
			if (m_communicator != null)
			{
				StopCommunicator();
			}
			Console.SetOut(m_console);
			File.Delete(m_statePath);
		}

		protected void StartCommunicator()
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "communicator"));
			startInfo.RedirectStandardOutput = true;
			m_communicator = Process.Start(startInfo);
			// It prints its one line once it is connected.
			m_communicator.StandardOutput.ReadLine();
		}

		protected void StopCommunicator()
		{
			m_communicator.Kill();
			m_communicator.WaitForExit();
			m_communicator = null;
		}

		/// <summary>
		/// Starts the communicator process, then the plugin as the host does.
		/// </summary>
		protected void StartPlugin()
		{
			StartCommunicator();
			Assert.True(m_plugin.InitializePlugin());
			Assert.True(m_plugin.SetMOCObserver(this));
		}

		protected void WriteState(string state)
		{
			File.WriteAllText(m_statePath + ".new", state + "\n");
			File.Move(m_statePath + ".new", m_statePath, true);
		}

		protected string FirstStateLine()
		{
			return File.ReadAllLines(m_statePath)[0];
		}

		protected string Log()
		{
			return File.ReadAllText(m_logPath).Substring(m_logStart);
		}

		protected string Output()
		{
			lock (Console.Out)
			{
				return m_output.ToString();
			}
		}

		protected static bool WaitFor(Func<bool> condition)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			while (!condition() && (stopwatch.ElapsedMilliseconds < 10000))
			{
				Thread.Sleep(50);
			}
			return condition();
		}

		/// <summary>
		/// The reply at this index, once it has come, or null.
		/// </summary>
		protected string Reply(int index)
		{
			WaitFor(delegate { lock (m_replies) { return m_replies.Count > index; } });
			lock (m_replies)
			{
				return (m_replies.Count > index) ? m_replies[index] : null;
			}
		}
	}
}
