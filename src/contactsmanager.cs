using CommunicatorAPI;

namespace CommunicatorClient_COM
{
	/// <summary>
	/// Holds the plugin and, once it exists, the client whose contacts it serves.
	/// </summary>
	internal class ContactsManager
	{
		private MOCPlugin		m_Plugin		= null;
		private Messenger		m_MocClient		= null;

		public ContactsManager(MOCPlugin plugin)
		{
			m_Plugin = plugin;
		}

		public void SetMocClient(Messenger mocClient)
		{
			m_MocClient = mocClient;
		}
	}
}
