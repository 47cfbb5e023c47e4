// Stand-in for the Communicator client's COM API, which can't be had here. It does the client's part
// on a state file named by the environment variable COMMUNICATOR_STATE: one person a line as
// "signin name|friendly name|status", the status a MISTATUS name without its prefix, the first line
// the signed-in user and the others the contacts. Chat windows print what they do on standard output.
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace CommunicatorAPI
{
	public enum MISTATUS
	{
		MISTATUS_OFFLINE,
		MISTATUS_ONLINE,
		MISTATUS_BUSY,
		MISTATUS_BE_RIGHT_BACK,
		MISTATUS_IDLE,
		MISTATUS_AWAY,
		MISTATUS_ON_THE_PHONE,
		MISTATUS_OUT_TO_LUNCH,
		MISTATUS_OUT_OF_OFFICE
	}

	public enum CONVERSATION_TYPE
	{
		CONVERSATION_TYPE_IM
	}

	public interface IMessengerContact
	{
		string SigninName { get; }
		string FriendlyName { get; }
		MISTATUS Status { get; }
		bool IsSelf { get; }
	}

	public interface IMessengerContacts : IEnumerable
	{
	}

	public interface IMessengerConversationWndAdvanced
	{
		int HWND { get; }
		void SendText(string text);
		void Close();
	}

	public interface IMessenger3
	{
		MISTATUS MyStatus { get; set; }
		string MySigninName { get; }
		object MyContacts { get; }
	}

	public interface IMessengerAdvanced
	{
		object StartConversation(CONVERSATION_TYPE type, object participants, object windowOptions, object subject, object conversationKey, object extra);
	}

	public class Messenger : IMessenger3, IMessengerAdvanced
	{
		private const string STATUS_PREFIX = "MISTATUS_";
		private const int EVENT_DELAY = 100;

		private static int s_lastHwnd = 0;

		private Timer m_watch = null;
		private MISTATUS m_watchedStatus = MISTATUS.MISTATUS_OFFLINE;
		private bool m_watched = false;

		public event Action<int> OnSignin;
		public event Action OnSignout;
		public event Action<object> OnIMWindowCreated;
		public event Action<object> OnIMWindowDestroyed;
#pragma warning disable 67 // declared for the plugin to subscribe to; nothing raises it
		public event Action<object, object> OnIMWindowContactRemoved;
#pragma warning restore 67

		public Messenger()
		{
			try
			{
				m_watchedStatus = MyStatus;
			}
			catch (Exception)
			{
				// No readable state file yet: the user counts as signed out until one appears.
			}
			m_watch = new Timer(Watch, null, EVENT_DELAY, Timeout.Infinite);
		}

		public MISTATUS MyStatus
		{
			get { return ParseStatus(ReadLines()[0].Split('|')); }
			set
			{
				string[] lines = ReadLines();
				string[] fields = lines[0].Split('|');
				lines[0] = fields[0] + "|" + fields[1] + "|" + value.ToString().Substring(STATUS_PREFIX.Length);
				WriteLines(lines);
			}
		}

		public string MySigninName
		{
			get { return ReadLines()[0].Split('|')[0].Trim(); }
		}

		public object MyContacts
		{
			get
			{
				string[] lines = ReadLines();
				string self = lines[0].Split('|')[0].Trim();
				Contacts contacts = new Contacts();
				for (int i = 1; i < lines.Length; i++)
				{
					if (lines[i].Trim().Length > 0)
					{
						contacts.Add(new Contact(lines[i].Split('|'), self));
					}
				}
				return contacts;
			}
		}

		public object StartConversation(CONVERSATION_TYPE type, object participants, object windowOptions, object subject, object conversationKey, object extra)
		{
			int hwnd = Interlocked.Increment(ref s_lastHwnd);
			ConversationWindow window = new ConversationWindow(this, hwnd, string.Join(", ", (object[])participants));
			RaiseLater(true, window);
			return hwnd;
		}

		/// <summary>
		/// Raises a window event on another thread shortly afterwards, as the client does after the
		/// call that caused it has returned.
		/// </summary>
		internal void RaiseLater(bool created, object window)
		{
			ThreadPool.QueueUserWorkItem(delegate (object state)
			{
				Thread.Sleep(EVENT_DELAY);
				Action<object> handler = created ? OnIMWindowCreated : OnIMWindowDestroyed;
				if (handler != null)
				{
					handler(window);
				}
			});
		}

		private static MISTATUS ParseStatus(string[] fields)
		{
			return (MISTATUS)Enum.Parse(typeof(MISTATUS), STATUS_PREFIX + fields[2].Trim(), true);
		}

		private static string[] ReadLines()
		{
			return File.ReadAllLines(Environment.GetEnvironmentVariable("COMMUNICATOR_STATE"));
		}

		/// <summary>
		/// Writes the whole file under another name first, so that no reader sees it half written.
		/// </summary>
		private static void WriteLines(string[] lines)
		{
			string path = Environment.GetEnvironmentVariable("COMMUNICATOR_STATE");
			File.WriteAllLines(path + ".new", lines);
			File.Move(path + ".new", path, true);
		}

		/// <summary>
		/// Watches the signed-in user's status in the file: turning OFFLINE signs out, leaving
		/// OFFLINE signs in. It stops once the sign-in events have had listeners and have none left.
		/// </summary>
		private void Watch(object state)
		{
			try
			{
				MISTATUS status = MyStatus;
				MISTATUS previous = m_watchedStatus;
				m_watchedStatus = status;
				if ((status == MISTATUS.MISTATUS_OFFLINE) && (previous != MISTATUS.MISTATUS_OFFLINE) && (OnSignout != null))
				{
					OnSignout();
				}
				else if ((status != MISTATUS.MISTATUS_OFFLINE) && (previous == MISTATUS.MISTATUS_OFFLINE) && (OnSignin != null))
				{
					OnSignin(0);
				}
			}
			catch (Exception)
			{
				// The file is missing or unreadable: it is read again on the next tick.
			}

			bool listened = (OnSignin != null) || (OnSignout != null);
			if (listened || !m_watched)
			{
				m_watched = m_watched || listened;
				m_watch.Change(EVENT_DELAY, Timeout.Infinite);
			}
		}

		private class Contacts : ArrayList, IMessengerContacts
		{
		}

		private class Contact : IMessengerContact
		{
			private string[] m_fields = null;
			private string m_self = null;

			public Contact(string[] fields, string self)
			{
				m_fields = fields;
				m_self = self;
			}

			public string SigninName
			{
				get { return m_fields[0].Trim(); }
			}

			public string FriendlyName
			{
				get { return m_fields[1]; }
			}

			public MISTATUS Status
			{
				get { return ParseStatus(m_fields); }
			}

			public bool IsSelf
			{
				get { return SigninName.Equals(m_self, StringComparison.OrdinalIgnoreCase); }
			}
		}

		private class ConversationWindow : IMessengerConversationWndAdvanced
		{
			private Messenger m_messenger = null;
			private int m_hwnd = 0;
			private string m_participants = null;

			public ConversationWindow(Messenger messenger, int hwnd, string participants)
			{
				m_messenger = messenger;
				m_hwnd = hwnd;
				m_participants = participants;
			}

			public int HWND
			{
				get { return m_hwnd; }
			}

			public void SendText(string text)
			{
				Console.WriteLine("window " + m_hwnd + " to " + m_participants + ":" + Environment.NewLine + text);
			}

			public void Close()
			{
				Console.WriteLine("window " + m_hwnd + " closed");
				m_messenger.RaiseLater(false, this);
			}
		}
	}
}
