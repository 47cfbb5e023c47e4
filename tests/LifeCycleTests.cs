/*
 * Tests of the plugin's life cycle as the host drives it. Each test either starts the communicator
 * process and the plugin through PluginTest or leaves the process down, then sends requests with
 * SendMessageToMOC. It checks the replies handed to the test as observer, the log written since
 * the test began and the console output. Replies come on other threads, so every check waits
 * through Reply or WaitFor, for up to ten seconds.
 */
using System.Threading;
using Xunit;

namespace CommunicatorClient_COM.Tests
{
	public class LifeCycleTests : PluginTest
	{
		[Fact]
		public void EntityBalancerIsAnswered()
		{
			StartPlugin();
			Assert.True(m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER"));
			// Reply(0) returns null if no reply comes within ten seconds, which fails this
			// equality.
			Assert.Equal("+ENTITY_BALANCER ##", Reply(0));
		}

		[Fact]
		public void RequestsSentTogetherAreAllAnswered()
		{
			StartPlugin();
			// Each request goes as soon as the one before is answered, while its worker ends.
			for (int i = 0; i < 100; i++)
			{
				m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER");
				// The lambda reads i under the lock that OnMessageFromMOC takes when adding, so
				// the first pass waits for a count of 1 and the last for 100.
				Assert.True(SpinWait.SpinUntil(delegate { lock (m_replies) { return m_replies.Count > i; } }, 10000));
			}
		}

		[Fact]
		public void WithoutTheProcessTheClientComesWithTheFirstRequestAfterItStarts()
		{
			// No communicator process runs yet, so initialization is expected to succeed with only
			// a logged warning, and DestroyPlugin to return false, as it does on a second call.
			Assert.True(m_plugin.InitializePlugin());
			Assert.Contains("WARNING: communicator not running", Log());
			Assert.False(m_plugin.DestroyPlugin());

			// The observer is set only after DestroyPlugin, and the first request after the
			// process starts is still expected to be answered.
			m_plugin.SetMOCObserver(this);
			StartCommunicator();
			m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER");
			Assert.Equal("+ENTITY_BALANCER ##", Reply(0));
		}

		[Fact]
		public void WithoutObserverNothingIsDelivered()
		{
			StartCommunicator();
			m_plugin.InitializePlugin();
			// A null observer is refused with false, and the later request is expected to log that
			// no observer is set instead of replying.
			Assert.False(m_plugin.SetMOCObserver(null));
			Assert.Contains("Error: null observer will be set.", Log());

			m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER");
			Assert.True(WaitFor(delegate { return Log().Contains("error: observer is not set."); }));
		}

		[Fact]
		public void OtherRequestsAreAcceptedAndDoNothing()
		{
			StartPlugin();
			// Null returns false, while +INFO, +MODERATION and an unknown request return true and
			// get no reply.
			Assert.False(m_plugin.SendMessageToMOC(null));
			Assert.True(m_plugin.SendMessageToMOC("+INFO 1"));
			Assert.True(m_plugin.SendMessageToMOC("+MODERATION 1"));
			Assert.True(m_plugin.SendMessageToMOC("+HELLO"));
			Assert.Contains("warning: unknown request [+HELLO] -> not handled", Log());

			// Requests run in order, so the first reply is this one's.
			m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER");
			Assert.Equal("+ENTITY_BALANCER ##", Reply(0));
			// The first state line and the console stay untouched, so none of these requests
			// changed presence or opened a window.
			Assert.Equal(ALICE_ONLINE, FirstStateLine());
			Assert.Equal("", Output());
		}

		[Fact]
		public void TheClientGoesAndComesWithTheProcess()
		{
			StartPlugin();
			m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER");
			Assert.NotNull(Reply(0));

			StopCommunicator();
			m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER");
			Assert.True(WaitFor(delegate { return Log().Contains("WARNING: communicator not running"); }));
			// The half-second pause gives a late reply time to arrive before Assert.Single checks
			// that only the first one came.
			Thread.Sleep(500);
			Assert.False(m_plugin.DestroyPlugin());
			Assert.Single(m_replies);

			StartCommunicator();
			m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER");
			// Index 1, because the request sent while the process was down added no reply.
			Assert.NotNull(Reply(1));
		}

		[Fact]
		public void SignInUnderAnotherNameMovesTheInvitationsToItsServer()
		{
			StartPlugin();
			m_plugin.SendMessageToMOC("+REQUEST_ENTITY_BALANCER");
			Assert.NotNull(Reply(0));

			WriteState(ALICE_ONLINE.Replace("ONLINE", "OFFLINE") + "\n" + CONTACTS);
			Assert.True(WaitFor(delegate { return Log().Contains("Communicator_OnSignout"); }));
			WriteState("carol@other.example|Carol|ONLINE\n" + CONTACTS);
			Assert.True(WaitFor(delegate { return Log().Contains("[my_server     = other.example]"); }));
			Assert.Contains("Communicator_OnSignin", Log());

			m_plugin.SendMessageToMOC("+SENDTEXT bob #\"a\"#\"b\"");
			Assert.True(WaitFor(delegate { return Output().Contains(" to bob@other.example:"); }));
		}

		[Fact]
		public void DestroyPluginReleasesTheClientOnce()
		{
			StartPlugin();
			// The first call returns true and the second false; Dispose calls it a third time and
			// ignores the result.
			Assert.True(m_plugin.DestroyPlugin());
			Assert.False(m_plugin.DestroyPlugin());
		}
	}
}
