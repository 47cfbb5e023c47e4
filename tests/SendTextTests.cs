/*
 * Tests of +SENDTEXT, whose body names a contact, an optional /PASSWORD and two quoted links
 * joined by #. Chat windows are checked through the lines they print to the captured console.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace CommunicatorClient_COM.Tests
{
	public class SendTextTests : PluginTest
	{
		[Fact]
		public void SendTextInvitesTheContactThenClosesTheWindow()
		{
			StartPlugin();
			Stopwatch stopwatch = Stopwatch.StartNew();
			Assert.True(m_plugin.SendMessageToMOC("+SENDTEXT bob #\"http://lan.example/s?id=7\"#\"http://www.example.com/s?id=7\""));

			Assert.True(WaitFor(delegate { return Output().Contains(" closed"); }));
			// The window is expected to close about two seconds after the request, and 1900 ms
			// leaves room for timer slack.
			Assert.True(stopwatch.ElapsedMilliseconds >= 1900);
			string output = Output();
			Assert.Matches("^window (\\d+) to bob@example.com:", output);
			Assert.Contains("alice is inviting you", output);
			// Each link is expected on its own line, indented by three spaces, with &username=bob
			// appended.
			Assert.Contains("   http://lan.example/s?id=7&username=bob" + Environment.NewLine, output);
			Assert.Contains("   http://www.example.com/s?id=7&username=bob" + Environment.NewLine, output);
			// The $ anchor requires the close to be the last thing printed.
			Assert.Matches("window (\\d+) closed" + Environment.NewLine + "$", output);
		}

		[Fact]
		public void EqualLinksGetOneLinkAndThePasswordStaysOutOfTheLog()
		{
			StartPlugin();
			m_plugin.SendMessageToMOC("+SENDTEXT bob /PASSWORD \"s3cret\" #\"http://lan.example/s?id=7\"#\"http://lan.example/s?id=7\"");

			Assert.True(WaitFor(delegate { return Output().Contains(" to bob@example.com:"); }));
			// Equal links are expected to give a single link with &password= placed before
			// &username=, and no second, Internet link.
			Assert.Contains("please press over the next link:" + Environment.NewLine + "http://lan.example/s?id=7&password=s3cret&username=bob", Output());
			Assert.DoesNotContain("Internet", Output());
			string log = Log();
			// The log is expected to mask the password in both the request and the link.
			Assert.Contains("/PASSWORD \"***\"", log);
			Assert.Contains("&password=***", log);
			Assert.DoesNotContain("s3cret", log);
		}

		[Fact]
		public void SendTextWithoutBothLinksOpensNoWindow()
		{
			StartPlugin();
			m_plugin.SendMessageToMOC("+SENDTEXT bob");
			m_plugin.SendMessageToMOC("+SENDTEXT bob #\"a\"");

			// A single link counts as an invalid body. The second request's log line is awaited
			// because it comes last.
			Assert.True(WaitFor(delegate { return Log().Contains("error: invalid request body [request=+SENDTEXT bob #\"a\"]"); }));
			Assert.Contains("error: invalid request body [request=+SENDTEXT bob]", Log());
			// Neither request is expected to log a chatId.
			Assert.DoesNotContain("chatId", Log());
		}
	}
}
