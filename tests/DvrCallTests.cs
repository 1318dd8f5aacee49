using System;
using System.IO;
using Microsoft.Win32;
using WiRNS;
using Xunit;

namespace WiRNS.Tests
{
	/// <summary>
	/// The calls a box makes of the main server that the first plugins answer, and those passed
	/// on to the upstream service.
	/// </summary>
	[Collection("server")]
	public class DvrCallTests
	{
		private ServerFixture server;

		public DvrCallTests(ServerFixture server)
		{
			this.server = server;
		}

		[Fact]
		public void TimeZoneIsTheConfiguredOneOnlyWhenTurnedOn()
		{
			ServerFixture.SetConfig("UserTimeZone", "America/Chicago");
			ServerFixture.SetConfig("doUserTimeZone", "true");
			Assert.Equal("America/Chicago\n", ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/gettimezone.pl")));
			ServerFixture.SetConfig("doUserTimeZone", "false");
			// With doUserTimeZone off, the reply is a bare 200 with no headers and an empty body.
			Assert.Equal("HTTP/1.1 200 OK\r\n\r\n", ServerFixture.Get("/cgi-bin/2.0/gettimezone.pl"));
		}

		[Fact]
		public void PhoneNumbersComeFromTheSettingsOrFromNoPhoneNumbersWhenTurnedOff()
		{
			ServerFixture.SetConfig("globalNum", "(212) 555-0199");
			ServerFixture.SetConfig("localNum", "5550199");
			Assert.StartsWith("(212) 555-0199|", ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getglobaldial3.pl")));
			// The local call does not echo localNum: its reply starts with a different number.
			Assert.StartsWith("(123) 555-0100|", ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getlocaldial2.pl")));

			// MyPhoneNumbers is set to "0" and the server restarted; with it off, the global call
			// is answered 304 Not Modified.
			Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\plugins").SetValue("MyPhoneNumbers", "0");
			try
			{
				server.Restart();
				Assert.StartsWith("HTTP/1.1 304 Not Modified", ServerFixture.Get("/cgi-bin/2.0/getglobaldial3.pl"));
			}
			finally
			{
				Registry.LocalMachine.CreateSubKey(@"Software\WiRNS\plugins").SetValue("MyPhoneNumbers", "1");
				server.Restart();
			}
		}

		[Fact]
		public void MirrorCallIsNotModified()
		{
			Assert.StartsWith("HTTP/1.1 304 Not Modified", ServerFixture.Get("/cgi-bin/2.0/getmirror2.pl?name=x"));
		}

		[Fact]
		public void ServersAreTheConfiguredOnesAndAFlaggedUnitKeepsTheOriginalDomain()
		{
			ServerFixture.SetConfig("wirnsdomain", "example.net");
			server.Restart();
			try
			{
				File.WriteAllText(Path.Combine(server.DataPath, "servers.no"), "0123456789ABCDEF\n");
				string servers = "production.example.net\nproduction-1.example.net\nproduction-2.example.net\nproduction-backup.example.net\n";
				Assert.Equal(servers, ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getservers.pl?serial=1111")));
				// servers.no holds 0123456789ABCDEF in upper case while the call sends it in lower
				// case, so the match ignores case; that unit gets the same four names under
				// replaytv.net.
				Assert.Equal(servers.Replace("example.net", "replaytv.net"), ServerFixture.Body(ServerFixture.Get("/cgi-bin/2.0/getservers.pl?serial=0123456789abcdef")));
			}
			finally
			{
				ServerFixture.SetConfig("wirnsdomain", "replaytv.net");
				server.Restart();
			}
		}

		[Fact]
		public void UnansweredCallsGoUpstreamExceptForASkippedUnit()
		{
			string dir = Path.Combine(Path.GetDirectoryName(server.DataPath), "upstream", "cgi-bin", "2.0");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "getchannels.pl"), "channels for the box\n");
			string reply = ServerFixture.Get("/cgi-bin/2.0/getchannels.pl?serial=2222");
			Assert.StartsWith("HTTP/1.1 200 OK", reply);
			Assert.Equal("channels for the box\n", ServerFixture.Body(reply));
			// The call is forwarded as HTTP/1.0 with its query string kept.
			Assert.Contains("GET /cgi-bin/2.0/getchannels.pl?serial=2222 HTTP/1.0", server.Upstream.Requests.ToArray());
			Assert.StartsWith("HTTP/1.1 404", ServerFixture.Post("/cgi-bin/2.0/x.pl", "log=boxed"));
			Assert.Contains("POST /cgi-bin/2.0/x.pl HTTP/1.0\r\n\r\nlog=boxed", server.Upstream.Requests.ToArray());

			File.WriteAllText(Path.Combine(server.DataPath, "skip.no"), "3333\n");
			// A serial listed in skip.no is not forwarded but answered 304 Not Modified.
			Assert.StartsWith("HTTP/1.1 304 Not Modified", ServerFixture.Get("/cgi-bin/2.0/getchannels.pl?serial=3333"));
		}
	}
}
