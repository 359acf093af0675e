/*
 * Tests SlackLogger against a loopback TcpListener on a free port that stands in for the webhook.
 * Receive is started before the logger is called, takes that one HTTP request, answers 200, and
 * returns the request line and body. Payload then unpacks the form-encoded JSON. Every posted text
 * has the form "> `client name` \n ```prefix and message```".
 */
using CORE.Synchronizing;
using CysaFen.SyncSide;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class SlackLoggerTests
{
    // Takes one HTTP request on the listener, answers 200 and returns its request line and body.
    static async Task<string[]> Receive(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var requestLine = await reader.ReadLineAsync();
        int length = 0;
        // Headers are read up to the blank line that ends them; only the body length and an Expect
        // header matter here.
        for (var header = await reader.ReadLineAsync(); header != ""; header = await reader.ReadLineAsync())
        {
            // The 15 characters of "Content-Length:" are skipped, and int.Parse accepts the space
            // that follows.
            if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(header.Substring(15));
            // A client that sends Expect waits for 100 Continue before sending the body, so the
            // listener answers it at once.
            if (header.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase)) await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
        }
        var body = new char[length];
        // ReadBlockAsync keeps reading until all Content-Length characters have arrived, where a
        // single read could return fewer.
        await reader.ReadBlockAsync(body, 0, length);
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"));
        return new[] { requestLine, new string(body) };
    }

    static TcpListener Listen()
    {
        // Port 0 lets the system pick a free port, which Hook then reads back for the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    static string Hook(TcpListener listener) => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/hook";

    static JObject Payload(string body)
    {
        // The body is form-encoded, a "payload=" field holding URL-encoded JSON.
        Assert.StartsWith("payload=", body);
        return JObject.Parse(WebUtility.UrlDecode(body.Substring("payload=".Length)));
    }

    [Fact]
    public async Task StartTakesTheHookAndNameFromTheSyncSettings()
    {
        // Start without arguments reads the static Common.SyncSettings, so the old value is saved
        // and restored in finally for the other tests.
        var saved = Common.SyncSettings;
        using var hook = Listen();
        try
        {
            Common.SyncSettings = new SynchronizerSettings { SlackHook = Hook(hook), SlackUserName = "LabA" };
            var received = Receive(hook);
            SlackLogger.Start().LogError("boom");

            var request = await received.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("POST /hook HTTP/1.1", request[0]);
            var payload = Payload(request[1]);
            // The channel is fixed by the logger, not taken from the settings.
            Assert.Equal("Loggin", (string)payload["channel"]);
            Assert.Equal("LabA", (string)payload["username"]);
            Assert.Equal("> `LabA` \n ```ERR: \n boom```", (string)payload["text"]);
        }
        finally { Common.SyncSettings = saved; hook.Stop(); }
    }

    // The method's own flag is set as given and every other flag the other way, so a method that
    // read another's flag would fail.
    [Theory]
    [InlineData("LogError", true, true, "ERR: \n x")]
    [InlineData("LogError", true, false, null)]
    [InlineData("LogError", false, true, null)]
    [InlineData("LogEvent", true, true, "EVT: x")]
    [InlineData("LogEvent", true, false, null)]
    [InlineData("LogEvent", false, true, null)]
    [InlineData("LogMessage", true, true, "MSG: x")]
    [InlineData("LogMessage", true, false, null)]
    [InlineData("LogMessage", false, true, null)]
    [InlineData("PostNow", false, false, "MSG: x")]
    public async Task EachMethodKeepsToDoPostingAndItsOwnFlag(string method, bool doPosting, bool ownFlag, string expected)
    {
        using var hook = Listen();
        var logger = SlackLogger.Start(new SlackLogger.SlackSettings
        {
            ClientName = "LabB", Hook = new Uri(Hook(hook)), DoPosting = doPosting,
            DoErrors = method == "LogError" ? ownFlag : !ownFlag,
            DoEvents = method == "LogEvent" ? ownFlag : !ownFlag,
            DoMessages = method == "LogMessage" ? ownFlag : !ownFlag,
        });
        var received = Receive(hook);
        // The string overload is picked by reflection, so one theory can cover all four methods.
        typeof(SlackLogger).GetMethod(method, new[] { typeof(string) }).Invoke(logger, new object[] { "x" });

        // A null expected text means no post should come; a connection not accepted within 300 ms
        // counts as none.
        if (expected == null)
            Assert.False(received.Wait(300));
        else
            Assert.Equal($"> `LabB` \n ```{expected}```", (string)Payload((await received.WaitAsync(TimeSpan.FromSeconds(10)))[1])["text"]);
        hook.Stop();
    }

    [Fact]
    public async Task AnErrorPostsItsMessageAndStack()
    {
        using var hook = Listen();
        var logger = SlackLogger.Start(new SlackLogger.SlackSettings { ClientName = "LabC", Hook = new Uri(Hook(hook)) });
        Exception ex;
        try { throw new InvalidOperationException("bad"); } catch (Exception e) { ex = e; }
        var received = Receive(hook);
        logger.LogError(ex);

        var text = (string)Payload((await received.WaitAsync(TimeSpan.FromSeconds(10)))[1])["text"];
        // An exception's text is its message, two spaces, a blank line, "Stack:" and the stack
        // trace.
        Assert.Equal($"> `LabC` \n ```ERR: \n bad  \n\n Stack: {ex.StackTrace}```", text);
        Assert.Contains(nameof(AnErrorPostsItsMessageAndStack), text);
        hook.Stop();
    }

    // With a user name the post goes through the proxy; without one, local addresses bypass it.
    [Theory]
    [InlineData("proxyUser", true)]
    [InlineData(null, false)]
    public async Task UseProxyReadsProxySettingsFromTheWorkingDirectory(string userName, bool viaProxy)
    {
        using var hook = Listen();
        using var proxy = Listen();
        // The proxy settings are read from the working directory, and the url points at the second
        // listener.
        File.WriteAllText("ProxySettings.Json", new JObject { ["url"] = $"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}", ["userName"] = userName, ["password"] = "pw" }.ToString());
        try
        {
            var logger = SlackLogger.Start(new SlackLogger.SlackSettings { ClientName = "LabD", Hook = new Uri(Hook(hook)), UseProxy = true });
            var received = Receive(viaProxy ? proxy : hook);
            logger.PostNow("x");

            var request = await received.WaitAsync(TimeSpan.FromSeconds(10));
            // A request sent through the proxy carries the full hook URL in its request line,
            // while a direct one carries only the path.
            Assert.Equal(viaProxy ? $"POST {Hook(hook)} HTTP/1.1" : "POST /hook HTTP/1.1", request[0]);
            Assert.Equal("> `LabD` \n ```MSG: x```", (string)Payload(request[1])["text"]);
            // The listener that was not used has no connection waiting, so the post went only the
            // expected way.
            Assert.False((viaProxy ? hook : proxy).Pending());
        }
        finally { File.Delete("ProxySettings.Json"); hook.Stop(); proxy.Stop(); }
    }
}
