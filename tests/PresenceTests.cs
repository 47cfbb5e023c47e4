/*
 * Tests of the +WCF request, which is expected to change the signed-in user's status on the state
 * file's first line and send no reply.
 */
using Xunit;

namespace CommunicatorClient_COM.Tests
{
	public class PresenceTests : PluginTest
	{
		[Fact]
		public void WcfSetsTheUserBusyAndOnlineWithoutReply()
		{
			StartPlugin();
			Assert.True(m_plugin.SendMessageToMOC("+WCF 1"));
			// +WCF 1 is expected to write BUSY, and +WCF 0 to write ONLINE back, so the line
			// equals ALICE_ONLINE again.
			Assert.True(WaitFor(delegate { return FirstStateLine().EndsWith("|BUSY"); }));
			Assert.True(m_plugin.SendMessageToMOC("+WCF 0"));
			Assert.True(WaitFor(delegate { return FirstStateLine() == ALICE_ONLINE; }));

			// Requests run in order, so the first reply is this one's.
			m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER");
			Assert.Equal("+ENTITY_BALANCER ##", Reply(0));
		}

		[Fact]
		public void MalformedWcfChangesNothingAndIsLogged()
		{
			StartPlugin();
			Assert.True(m_plugin.SendMessageToMOC("+WCF 2"));
			Assert.True(m_plugin.SendMessageToMOC("+WCF"));
			Assert.True(m_plugin.SendMessageToMOC("+WCF 1 1"));

			// The third request's line is awaited first because requests run in order: 2 is an
			// invalid value, a bare +WCF counts as unknown, and an extra argument fails the split.
			Assert.True(WaitFor(delegate { return Log().Contains("error: setting presence: error: invalid splitted request [request=+WCF 1 1]"); }));
			Assert.Contains("error: setting presence: error: invalid new state value [request=+WCF 2]", Log());
			Assert.Contains("warning: unknown request [+WCF] -> not handled", Log());
			Assert.Equal(ALICE_ONLINE, FirstStateLine());
		}
	}
}
