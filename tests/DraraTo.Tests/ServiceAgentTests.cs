using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DraraTo.Service;
using Microsoft.Extensions.Logging;

namespace DraraTo.Tests;

/// <summary>
/// The service's update check against a loopback server. The tests write ServiceAgent.DataDirectory,
/// so they live in this one class, which xunit runs one method at a time; each waits out the
/// service's one-minute delay before its first check.
/// </summary>
public class ServiceAgentTests
{
    private static readonly int Port = FreePort();

    // ServiceAgent reads the endpoint once, in its static initializer, so the variable is set before
    // any test touches ServiceAgent; each test serves its own reply on that same port.
    static ServiceAgentTests() => Environment.SetEnvironmentVariable(
        "DRARATO_UPDATE_ENDPOINT", $"http://127.0.0.1:{Port}/latest.json");

    [Fact]
    public async Task FirstCheckWritesTheLatestReleaseInTheNamesTheAppReads()
    {
        var root = await RunFirstCheckAsync(
            """{"version":"9.9.9","url":"http://127.0.0.1/download","notes":"Faster scans"}""");

        Assert.Equal("ok", root.GetProperty("status").GetString());
        Assert.Equal("9.9.9", root.GetProperty("latestVersion").GetString());
        Assert.Equal("http://127.0.0.1/download", root.GetProperty("downloadUrl").GetString());
        Assert.Equal("Faster scans", root.GetProperty("notes").GetString());
        Assert.True(DateTime.TryParse(root.GetProperty("checkedUtc").GetString(), out _));
        Assert.Contains("Update check: ok latest=9.9.9",
            File.ReadAllText(Path.Combine(ServiceAgent.DataDirectory, "service.log")));
    }

    [Fact]
    public async Task AReplyThatIsNotJsonIsRecordedAsUnreachable()
    {
        var root = await RunFirstCheckAsync("<html>maintenance</html>");

        Assert.Equal("unreachable", root.GetProperty("status").GetString());
    }

    [Fact]
    public async Task AnUpdateJsonThatCannotBeReplacedCostsOnlyThatCheck()
    {
        // A folder where update.json belongs makes the move fail, as a file held open elsewhere does.
        var path = Path.Combine(ServiceAgent.DataDirectory, "update.json");
        Directory.CreateDirectory(ServiceAgent.DataDirectory);
        File.Delete(path);
        Directory.CreateDirectory(path);
        try
        {
            var log = Path.Combine(ServiceAgent.DataDirectory, "service.log");
            var worker = await RunAgentAsync("""{"version":"9.9.9"}""",
                () => File.Exists(log) && File.ReadAllText(log).Contains("Update check"));
            Assert.False(worker!.IsFaulted);
        }
        finally
        {
            Directory.Delete(path);
        }
    }

    private static async Task<JsonElement> RunFirstCheckAsync(string reply)
    {
        var path = Path.Combine(ServiceAgent.DataDirectory, "update.json");
        Directory.CreateDirectory(ServiceAgent.DataDirectory);
        File.Delete(path);
        await RunAgentAsync(reply, () => File.Exists(path));
        return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
    }

    /// <summary>Runs the agent until checkedYet() holds or its worker ends; gives back the worker.</summary>
    private static async Task<Task?> RunAgentAsync(string reply, Func<bool> checkedYet)
    {
        File.Delete(Path.Combine(ServiceAgent.DataDirectory, "service.log"));
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{Port}/");
        server.Start();
        var serving = ServeAsync(server, reply);

        using var logs = LoggerFactory.Create(b => b.AddProvider(new FileLoggerProvider(ServiceAgent.DataDirectory)));
        using var agent = new ServiceAgent(logs.CreateLogger<ServiceAgent>());
        await agent.StartAsync(CancellationToken.None);
        var deadline = DateTime.UtcNow.AddMinutes(3);
        while (!checkedYet() && !agent.ExecuteTask!.IsCompleted && DateTime.UtcNow < deadline)
            await Task.Delay(500);
        // Stopping waits for the worker, so the "Update check" log line is written by then.
        await agent.StopAsync(CancellationToken.None);
        server.Stop();
        await serving;
        return agent.ExecuteTask;
    }

    private static async Task ServeAsync(HttpListener server, string reply)
    {
        try
        {
            while (true)
            {
                var context = await server.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
        {
            // The listener was stopped.
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
