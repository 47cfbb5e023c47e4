/*
 * Tests of the contact-list requests against PluginTest's state file: alice signed in, with bob
 * ONLINE, carol BUSY, dave AWAY, erin ON_THE_PHONE and frank OFFLINE.
 */
using Xunit;

namespace CommunicatorClient_COM.Tests
{
	public class ListTests : PluginTest
	{
		[Fact]
		public void ListUsersGivesTheLoginsOfTheAvailableContacts()
		{
			StartPlugin();
			Assert.True(m_plugin.SendMessageToMOC("+LISTUSERS"));
			// Only bob and dave, ONLINE and AWAY, are expected here.
			Assert.Equal("+USERS bob,dave", Reply(0));
		}

		[Fact]
		public void ListUsersStateGivesTheKnownPresenceCodes()
		{
			StartPlugin();
			Assert.True(m_plugin.SendMessageToMOC("+LISTUSERS_STATE"));
			// frank, who is OFFLINE, is left out of this list as well.
			Assert.Equal("+USERS bob#0,carol#1,dave#3,erin#7", Reply(0));
		}

		[Fact]
		public void ListUsersStateUtf8AddsTheNamesFirstNameFirst()
		{
			StartPlugin();
			Assert.True(m_plugin.SendMessageToMOC("+LISTUSERS_STATE_UTF8"));
			// "Roe, Bob" is expected back as "Bob Roe".
			Assert.Equal("+USERS_UTF8 bob#Bob Roe#0,carol#Carol#1,dave#Dave#3,erin#Erin#7", Reply(0));
		}

		[Fact]
		public void TheUserIsNeverListedAndGetsNoListWhileOffline()
		{
			// alice is also written as a contact line and must still not be listed.
			WriteState(ALICE_ONLINE + "\n" + ALICE_ONLINE + "\n" + CONTACTS);
			StartPlugin();
			m_plugin.SendMessageToMOC("+LISTUSERS");
			Assert.Equal("+USERS bob,dave", Reply(0));

			WriteState(ALICE_ONLINE.Replace("ONLINE", "OFFLINE") + "\n" + CONTACTS);
			m_plugin.SendMessageToMOC("+LISTUSERS_STATE");
			Assert.True(WaitFor(delegate { return Log().Contains("warning: communicator not logged in. exit"); }));
			// The offline request only logs a warning, so the one reply is still the first.
			Assert.Single(m_replies);
		}
	}
}
