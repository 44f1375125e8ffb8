using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ApiClient;
using Xunit;

namespace Tests;
using Messages = DimensionArranger.AutoCAD.Messages;

// The usage report: one event per licensed command, through the plug-in's own client and JSON writer.
public class UsageTests
{
	// Listens on a free loopback port, calls send with the base URL and returns the body of the one request.
	private static string Receive(Action<string> send)
	{
		TcpListener probe = new(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		using HttpListener listener = new();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		Task<HttpListenerContext> request = listener.GetContextAsync();
		send($"http://127.0.0.1:{port}/");
		Assert.True(request.Wait(10000), "no usage event received");
		HttpListenerContext context = request.Result;
		Assert.Equal("POST /plugin-analytics", context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
		string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
		byte[] answer = Encoding.UTF8.GetBytes("{\"id\":\"7\",\"receivedAtUtc\":\"2026-12-14T10:00:00Z\"}");
		context.Response.StatusCode = 201;
		context.Response.OutputStream.Write(answer, 0, answer.Length);
		context.Response.Close();
		return body;
	}

	[Fact]
	public void CommandReportsItsNameAndTheMachineBeforeItsPrompts()
	{
		string path = CommandRun.Drawing(CommandRun.Rectangle);
		try
		{
			// Cancelled at the first prompt: the event was already on its way.
			string body = Receive(url =>
			{
				Environment.SetEnvironmentVariable(Messages.UsageMonitorUrlVariable, url);
				Assert.Contains(Messages.ArrangementCancelled, CommandRun.Run(path, "DIMARRANGE", "*Cancel*\n"));
			});
			Assert.Contains("\"licenseKey\":\"" + Messages.ProductName + "\"", body);
			Assert.Contains("\"pluginVersion\":\"" + Messages.ArrangeCommandName + "\"", body);
			Assert.Contains("\"hardwareId\":\"" + Environment.MachineName + "\"", body);
		}
		finally
		{
			Environment.SetEnvironmentVariable(Messages.UsageMonitorUrlVariable, "http://127.0.0.1:9/");
		}
	}

	[Theory]
	[InlineData("", "event", "rt")]
	[InlineData("key", " ", "rt")]
	[InlineData("key", "event", null)]
	public async Task BlankRequiredMemberFailsBeforeAnythingIsSent(string id, string kind, string key)
	{
		// Port 9 refuses at once: a request that went out would fail with HttpRequestException instead.
		using UsageClient client = new("http://127.0.0.1:9/");
		await Assert.ThrowsAsync<ArgumentException>(() => client.SendAsync(new UsageRequest { Id = id, Kind = kind, Key = key }));
	}

	[Fact]
	public void JsonIsEscapedInMemberOrderWithNullsLeftOut()
	{
		UsageRequest request = new() { Id = "q\"b\\s", Kind = "n\nt\tc\u0001\u00e9", Key = "r", Metadata = new Dictionary<string, string> { ["k\""] = "v", ["n"] = null } };
		request.SetChannel("");
		Task<UsageResponse> sent = null;

		string body = Receive(url => sent = new UsageClient(url).SendAsync(request));

		Assert.Equal(@"{""licenseKey"":""q\""b\\s"",""event"":""n\nt\tc\u0001" + "\u00e9" + @""",""rt"":""r"",""hardwareId"":"""",""metadata"":{""k\"""":""v""}}", body);
		Assert.Equal("7", sent.Result.GetId());
	}
}
