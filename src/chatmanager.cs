using System;
using CommunicatorAPI;
using System.Threading;
using System.Security;
using System.Collections;



namespace CommunicatorClient_COM
{
	/// <summary>
	/// Tracks invitations by chat id until their window is known, the text is sent and the window
	/// is closed.
	/// </summary>
	internal class ChatManager
	{
		private Messenger		m_MocClient		= null;

		public void SetMocClient(Messenger mocClient)
		{
			m_MocClient = mocClient;
		}

		private ArrayList m_Invitations		= new ArrayList();

		public ChatManager()
		{  
		}

		/// <summary>
		/// With no client set the call does nothing and logs nothing.
		/// </summary>
		public void StartChat(string contactUri, string subject, string text)
		{
			if (m_MocClient != null)
			{
				StartChatMoc(contactUri, subject, text);
			}
		}

		private void StartChatMoc(string contactUri, string subject, string text)
		{
			if (m_MocClient == null)
			{
				Logger.Filelog("error: moc client NOT enabled. Chat NOT created");
				return;
			}

			//
			// Prepare collection for IMessengerAdvanced.StartConversation().
			//
			ArrayList contacts = new ArrayList();
			contacts.Add(contactUri);

			object [] contactUriList = new object[contacts.Count];
			// Exactly one contact is passed, so the array always has length one.
			contactUriList[0] = contacts[0];

			//
			// Next, attempt to create a new chat session
			//
			IMessengerAdvanced iMessengerAdvanced = m_MocClient as IMessengerAdvanced;

			if (iMessengerAdvanced == null)
			{
				Logger.Filelog("error: error casting IMessenger to IMessengerAdvanced");
				return;
			}

			long chatId = 0;
			object convoObj;
			try {
				// StartWindowVisibility must be set to null to avoid errors like:
				//      Exception from HRESULT: 0x81000506.
								
				convoObj = iMessengerAdvanced.StartConversation(CONVERSATION_TYPE.CONVERSATION_TYPE_IM, contactUriList, null, subject, "1", null);

				// Here we have the new chat session ID
				chatId = long.Parse(convoObj.ToString());
				// The returned conversation object's text is parsed as the chat id; a non-numeric
				// value throws and lands in the catch below.
				Logger.Filelog("[chatId = " + chatId + "]");
			}
			catch(Exception e)
			{
				Logger.Filelog("error: error creating 2-chat: " + e.ToString());
				return;
			}
			
			// The invitation is stored before any window exists so that a later window
			// notification can find it by chat id.
			InvitationStruct newInvitation = new InvitationStruct(chatId, text, contactUri);
			lock (m_Invitations)
			{
				m_Invitations.Add(newInvitation);	// Add this invitation to the general list of pending ones
			}
			// The id is narrowed to int here, matching the int that later notifications pass in;
			// FindInvitation compares it back as a long.
			SendInvitationIfChatCreated((int)chatId, null);	// Will not work (still no window notified)

		}// end StartChatMoc()

		/// <summary>
		/// Sends the pending invitation text to the contact.
		/// Sends only if the chat window is already known.
		/// </summary>
		/// <param name="chatId"></param>
		/// <param name="window"></param>
		/// <returns></returns>
		public bool SendInvitationIfChatCreated(int chatId, IMessengerConversationWndAdvanced window)
		{
			Logger.Filelog("start");
			InvitationStruct invitation = FindInvitation(chatId);
			if (invitation==null)
			{
				Logger.Filelog("[chatId="+chatId+"] not found. return.");
				return false;
			}
			// The first window supplied is kept; later calls never replace it.
			if (window != null && invitation.window == null)
			{
				invitation.window = window;
			}
			if (invitation.window != null)
			{
				//-- send
				invitation.window.SendText(invitation.messageToSend);
				//-- close window
				invitation.waitingToBeClosed = true;
				// The same timer closes every invitation flagged so far, not only this one.
				Utils.LaunchThreadTimer(new TimerCallback(CloseInvitationWindowsAndRemove), 2000);//close invitation windows and remove from list (after 2 s)
				//-- ok
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns the first match; duplicate ids are never told apart.
		/// </summary>
		private InvitationStruct FindInvitation(long chatId)
		{
			lock (m_Invitations)
			{
				int count = m_Invitations.Count;
				InvitationStruct invitation = null;

				for (int i=0; i<count; i++)
				{
					invitation = (InvitationStruct)m_Invitations[i];
					if (invitation.chatId == chatId)
					{
						return invitation;
					}
				}
			}

			return null;
		}

		public void RemoveInvitation(long chatId)
		{
			lock (m_Invitations)
			{
				int count = m_Invitations.Count;
				InvitationStruct invitation = null;

				// Removes only the first invitation with this id.
				for (int i=0; i<count; i++)
				{
					invitation = (InvitationStruct)m_Invitations[i];
					if (invitation.chatId == chatId)
					{
						Logger.Filelog("found: [chatId="+chatId+"] -> remove");
						m_Invitations.RemoveAt(i);
						return;
					}
				}
			}

			Logger.Filelog("warn: not found");
		}

		/// <summary>
		/// callback for a thread timer.
		/// closes invitation chat windows that are waiting to be closed and removes them from the list.
		/// </summary>
		/// <param name="state"></param>
		private void CloseInvitationWindowsAndRemove(object state)
		{
			Logger.Filelog("start");

			// The list is locked, as every use of it is, because timers, window notifications
			// and new chats reach it from different threads.
			lock (m_Invitations)
			{
				int count = m_Invitations.Count;
				InvitationStruct invitation = null;

				// Walking backwards keeps remaining indexes valid while RemoveAt shifts the list.
				for (int i=count-1; i>=0; i--)
				{
					invitation = (InvitationStruct)m_Invitations[i];
					if (invitation.waitingToBeClosed)
					{
						Logger.Filelog("close and remove: [chatId="+invitation.chatId+"] [destination="+invitation.destination+"]");
						// Every flagged invitation has a window, because the flag is set only after
						// one is stored.
						invitation.window.Close();
						m_Invitations.RemoveAt(i);
					}
				}
			}
			
			Logger.Filelog("end");
		}


		private class InvitationStruct
		{
			public InvitationStruct(long chatId, string messageToSend, string destination)
			{
				this.chatId			= chatId;
				this.messageToSend	= messageToSend;
				this.destination	= destination;
			}
						
			public long						chatId;
			public string					messageToSend;
			public string					destination;
			public IMessengerConversationWndAdvanced		window;
			public bool						waitingToBeClosed;
		}
	}
}
