/*
 * Runs Program.dll as a separate dotnet process, with HOME set to a fresh temporary directory and
 * a base64 "req=" argument whose JSON names a ResponseURL on a local HttpListener. The listener
 * records each JSON body the program posts and answers with canned replies in order. Tests then
 * check the posted bodies, the program's standard output and the day's log file under HOME. One
 * test swaps in a raw TCP server that sends non-HTTP bytes, and another seeds aged log files to
 * check cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace LanroBex.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// The quote and backslash need escaping in JSON, so the launch test shows the password
		/// reaches the client arguments unchanged after a JSON round trip.
		/// </summary>
		const string Password = "pa\"ss\\";

		#region Helpers
		static string NewHome() => Directory.CreateTempSubdirectory().FullName;

		static string UrlOf(TcpListener listener) => String.Format("http://127.0.0.1:{0}/", ((IPEndPoint)listener.LocalEndpoint).Port);

		static string LogDir(string home) => Path.Combine(home, "Documents", "Domínio Web Plugin", "JalreDex");

		/// <summary>
		/// Doubled braces are literal braces. Req(url, 1) encodes
		/// {"RequestID":"r-7","Action":1,"ResponseURL":"&lt;url&gt;","ResponseTimeout":10}, and
		/// passing "" as timeout drops the ResponseTimeout field entirely.
		/// </summary>
		static string Req(string url, int action, string timeout = ",\"ResponseTimeout\":10") =>
			"req=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format(
				"{{\"RequestID\":\"r-7\",\"Action\":{0},\"ResponseURL\":\"{1}\"{2}}}", action, url, timeout)));

		/// <summary>
		/// Runs Program.dll as its users do, with HOME at home, against an HttpListener on 127.0.0.1 that
		/// answers the n-th post with replies[n] (the last one after that). Returns the program's standard
		/// output, the bodies posted and the day's log.
		/// </summary>
		static (string Output, List<JsonElement> Posts, string Log) Run(string home, Func<string, string[]> args, params (int Status, string Body)[] replies)
		{
			// Binding port 0 makes the OS pick a free port, and stopping the probe releases that
			// port so the HttpListener can take it under the same URL.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string url = UrlOf(probe);
			probe.Stop();

			var posts = new List<JsonElement>();
			using var listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			// The loop runs in the background while the process runs, serving one post at a time
			// until the listener is disposed.
			Task.Run(async () =>
			{
				while (listener.IsListening)
				{
					var context = await listener.GetContextAsync();
					string body = new StreamReader(context.Request.InputStream).ReadToEnd();
					// The index is taken before the post is added, so the first post gets
					// replies[0]. With a single reply, Min(1, 0) = 0 reuses it for every later
					// post.
					var reply = replies[Math.Min(posts.Count, replies.Length - 1)];
					posts.Add(JsonDocument.Parse(body).RootElement);
					context.Response.StatusCode = reply.Status;
					byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
					context.Response.OutputStream.Write(bytes);
					context.Response.Close();
				}
			});

			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
			foreach (string arg in args(url))
				start.ArgumentList.Add(arg);
			// The program writes its log under HOME (see LogDir), so each test reads only its own
			// log.
			start.Environment["HOME"] = home;
			using var process = Process.Start(start);
			// Reading standard output to the end before waiting keeps the child from blocking on a
			// full pipe.
			string output = process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(60000));

			// The log is named by today's date, such as 20240115.log. A missing file yields "" so
			// that Contains assertions fail plainly.
			string logFile = Path.Combine(LogDir(home), String.Format("{0:yyyyMMdd}", DateTime.Now) + ".log");
			return (output, posts, File.Exists(logFile) ? File.ReadAllText(logFile) : "");
		}

		static void AssertPost(JsonElement post, int action, string errorMessage)
		{
			Assert.Equal("r-7", post.GetProperty("RequestID").GetString());
			Assert.Equal(action, post.GetProperty("Action").GetInt32());
			Assert.Equal(errorMessage, post.GetProperty("ErrorMessage").GetString());
		}
		#endregion Helpers

		[Fact]
		public void StartApplicationLaunchesClientWithLoginDetails()
		{
			string login = JsonSerializer.Serialize(new { Action = 2, InstanceHost = "host-01", Username = "ana", Password });
			var run = Run(NewHome(), url => new[] { Req(url, 1) }, (200, login));

			Assert.Equal(2, run.Posts.Count);
			AssertPost(run.Posts[0], 1, "");
			Assert.Equal("2.0", run.Posts[0].GetProperty("Version").GetString());
			Assert.Equal("Linux", run.Posts[0].GetProperty("SystemName").GetString());
			// Each printed line is one client argument. The host and credentials come from the
			// reply, while the port, client path and other flags are fixed.
			Assert.Equal(new[] { "-h", "host-01", "-hp", "443", "-a", @"C:\Dominio\JalvaVia\JalvaVia.exe", "-ac", "all", "-autoreconnect", "0", "-u", "ana", "-p", Password },
				run.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
			AssertPost(run.Posts[1], 2, "");
		}

		[Theory]
		[InlineData(100, 100, "")]
		[InlineData(1, -1, "Invalid action.")]
		public void ReplyActionDecidesOutcome(int replyAction, int outcome, string errorMessage)
		{
			// A reply Action of 100 is posted back as the outcome, while an Action of 1 is
			// answered with -1 and "Invalid action.".
			var run = Run(NewHome(), url => new[] { Req(url, 1) }, (200, "{\"Action\":" + replyAction + "}"));

			Assert.Equal(2, run.Posts.Count);
			AssertPost(run.Posts[1], outcome, errorMessage);
			Assert.Equal("", run.Output);
		}

		[Fact]
		public void RequestWithoutTimeoutStillPosts()
		{
			var run = Run(NewHome(), url => new[] { Req(url, 1, "") }, (200, "{\"Action\":100}"));

			Assert.Equal(2, run.Posts.Count);
			AssertPost(run.Posts[1], 100, "");
		}

		[Fact]
		public void ServerThatIsNotHttpIsReportedAsError()
		{
			var server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					var client = await server.AcceptTcpClientAsync();
					// Each connection gets garbage ending in a blank line, then a send-side
					// shutdown, then a drain of the program's request before the socket closes.
					_ = Task.Run(() =>
					{
						using (client)
						{
							client.GetStream().Write(Encoding.ASCII.GetBytes("garbage\r\n\r\n"));
							client.Client.Shutdown(SocketShutdown.Send);
							client.GetStream().CopyTo(Stream.Null);
						}
					});
				}
			});
			string url = UrlOf(server);

			// The program posts to the raw server, so the canned reply is never used and errors
			// are checked only in the log.
			var run = Run(NewHome(), _ => new[] { Req(url, 1) }, (200, "{}"));

			Assert.Contains("Received an invalid status line", run.Log);
			Assert.Contains("\"ErrorMessage\":\"Error getting response from server.\"", run.Log);
		}

		[Fact]
		public void RequestOtherThanGetVersionIsRefused()
		{
			var run = Run(NewHome(), url => new[] { Req(url, 2) }, (200, "{\"Action\":2}"));

			AssertPost(Assert.Single(run.Posts), -1, "Invalid action.");
		}

		[Fact]
		public void ReplyThatIsNotJsonIsReportedAsError()
		{
			var run = Run(NewHome(), url => new[] { Req(url, 1) }, (200, "<html>down</html>"));

			Assert.Contains("SendMessageToWebServerAsync - Generic Exception", run.Log);
			Assert.Equal(2, run.Posts.Count);
			AssertPost(run.Posts[1], -1, "Error getting response from server.");
		}

		[Fact]
		public void FailedReplyIsLoggedWithPasswordMasked()
		{
			var run = Run(NewHome(), url => new[] { Req(url, 1) }, (500, "{\"Action\":100,\"Password\":\"s3cr3t-pw\"}"));

			Assert.Contains("Response content: {\"Action\":100,\"Password\":\"********\"}", run.Log);
			Assert.DoesNotContain("s3cr3t-pw", run.Log);
		}

		[Theory]
		[InlineData(null, "Exiting: missing arguments.")]
		[InlineData("req=not base64!", "Base-64")]
		public void BadStartIsLoggedUnderHomeWithoutPost(string arg, string logged)
		{
			// A null row means no arguments at all, covering the missing-arguments path.
			var run = Run(NewHome(), url => arg == null ? new string[0] : new[] { arg }, (200, "{}"));

			Assert.Empty(run.Posts);
			Assert.Contains(logged, run.Log);
		}

		[Fact]
		public void LogsOlderThanThirtyDaysAreDeleted()
		{
			string home = NewHome();
			Directory.CreateDirectory(LogDir(home));
			string old = Path.Combine(LogDir(home), "old.log"), recent = Path.Combine(LogDir(home), "recent.log");
			File.WriteAllText(old, "");
			File.WriteAllText(recent, "");
			// Ages of 31 and 29 days straddle the thirty-day cutoff, and a run with no arguments
			// is enough to trigger the cleanup.
			File.SetCreationTime(old, DateTime.Now.AddDays(-31));
			File.SetCreationTime(recent, DateTime.Now.AddDays(-29));

			Run(home, url => new string[0], (200, "{}"));

			Assert.False(File.Exists(old));
			Assert.True(File.Exists(recent));
		}
	}
}
