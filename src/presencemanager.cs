/*
 * Sets the signed-in user's status to busy or online by casting the held Messenger object to
 * IMessenger3 and assigning its MyStatus property.
 */
using CommunicatorAPI;
using System.Security;

namespace CommunicatorClient_COM
{
	internal class PresenceManager
	{
		private Messenger		m_MocClient		= null;

		public void SetMocClient(Messenger mocClient)
		{
			m_MocClient = mocClient;
		}

		/// <summary>
		/// Call SetMocClient first: with a null client the cast yields null and the status
		/// assignment throws.
		/// </summary>
		public void ChangePresenceMoc(bool bBusy)
		{
			if (bBusy)
			{
				Logger.Filelog("[new_state = MISTATUS.MISTATUS_BUSY]");
				((IMessenger3)m_MocClient).MyStatus = MISTATUS.MISTATUS_BUSY;
			}
			else
			{
				Logger.Filelog("[new_state = MISTATUS.MISTATUS_ONLINE]");
				((IMessenger3)m_MocClient).MyStatus = MISTATUS.MISTATUS_ONLINE;
			}
		}
	}
}
