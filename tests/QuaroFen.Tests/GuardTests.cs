/*
 * Tests GuardClient, which sends heartbeats to a guard endpoint and reports its state through a
 * callback. The endpoint is either a LoopbackServer or a loopback port where nothing listens.
 * Start builds a client, begins RunAsync and waits for the first status passed to the callback,
 * which must also equal client.Status. Each test then cancels the token and awaits the loop so it
 * ends cleanly. The remaining tests cover CloseAsync, the base URL rule and ClientFingerprint.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using QuaroFen.Core.Guard;

namespace QuaroFen.Tests;

public class GuardTests
{
    /// <summary>
    /// Returns the first reported status together with what the caller needs to stop the loop and
    /// dispose the server. The server is null when api is null, and then baseUrl must be given,
    /// because server!.BaseUrl would throw.
    /// </summary>
    private static (GuardStatus First, Task Loop, CancellationTokenSource Cts, LoopbackServer? Server) Start(
        TempDir dir, Func<string, string, (int, string)>? api, string? baseUrl = null)
    {
        var server = api is null ? null : new LoopbackServer { Api = api };
        var seen = new BlockingCollection<GuardStatus>();
        // The fingerprint delegate always yields 64 'f' characters, and the status callback feeds
        // the blocking collection that Start waits on.
        var client = new GuardClient(new HttpClient(), baseUrl ?? server!.BaseUrl + "api/v1/guard/", "1.0.6",
            MachineId.GetHash, () => new string('f', 64), () => 0, dir.Log(), seen.Add);
        // Before RunAsync starts, the state is Connecting.
        Assert.Equal(GuardState.Connecting, client.Status.State);
        var cts = new CancellationTokenSource();
        var loop = client.RunAsync(cts.Token);
        // The collection lets the test thread wait, for up to ten seconds, for the status that the
        // loop reports.
        Assert.True(seen.TryTake(out var first, TimeSpan.FromSeconds(10)));
        Assert.Equal(first, client.Status);
        return (first, loop, cts, server);
    }

    [Fact]
    public async Task AllowedHeartbeatGivesTheActiveState()
    {
        using var dir = new TempDir();
        var (status, loop, cts, server) = Start(dir, (path, body) =>
        {
            var json = JsonNode.Parse(body)!;
            // The fake server answers allowed only for the heartbeat path with version 1.0.6 and a
            // 64-character machine id, so the Active state also proves the shape of the request.
            var ok = path == "api/v1/guard/heartbeat" && (string?)json["version"] == "1.0.6" && ((string?)json["machineId"])!.Length == 64;
            return (200, $"{{\"allowed\":{(ok ? "true" : "false")},\"detail\":\"welcome\",\"nextSeconds\":60}}");
        });
        using (server)
        {
            Assert.Equal(new GuardStatus(GuardState.Active, "welcome"), status);
            cts.Cancel();
            await loop;
        }
    }

    [Fact]
    public async Task RefusedHeartbeatGivesTheBlockedStateWithTheServersDetail()
    {
        using var dir = new TempDir();
        var (status, loop, cts, server) = Start(dir, (_, _) => (200, "{\"allowed\":false,\"detail\":\"fingerprint mismatch\"}"));
        using (server)
        {
            Assert.Equal(new GuardStatus(GuardState.Blocked, "fingerprint mismatch"), status);
            cts.Cancel();
            await loop;
        }
    }

    [Fact]
    public async Task NoServerOrABadAnswerGivesOfflineAndTheLoopGoesOn()
    {
        using var dir = new TempDir();
        // Nothing listens on port 1, so the connection fails. Offline, with the loop still running
        // after 200 ms, shows that a network failure does not end RunAsync.
        var (status, loop, cts, _) = Start(dir, null, "http://127.0.0.1:1/api/v1/guard/");
        Assert.Equal(GuardState.Offline, status.State);
        await Task.Delay(200);
        Assert.False(loop.IsCompleted);
        cts.Cancel();
        await loop;

        // A 200 reply whose body is not JSON also gives Offline, not Blocked.
        var (bad, badLoop, badCts, server) = Start(dir, (_, _) => (200, "not json"));
        using (server)
        {
            Assert.Equal(GuardState.Offline, bad.State);
            badCts.Cancel();
            await badLoop;
        }
    }

    [Fact]
    public async Task CloseSwallowsErrorsAndPostsTheMachineId()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer { Api = (_, _) => (200, "{}") };
        var client = new GuardClient(new HttpClient(), server.BaseUrl + "g", "1", () => "m1", () => "", () => 0, dir.Log(), _ => { });
        await client.CloseAsync(TimeSpan.FromSeconds(5));
        // The recorded request shows that CloseAsync posts only the machine id as JSON, to the
        // path g/close below the base URL.
        Assert.Equal(["POST g/close {\"machineId\":\"m1\"}"], server.Requests);

        var offline = new GuardClient(new HttpClient(), "http://127.0.0.1:1/", "1", () => "m1", () => "", () => 0, dir.Log(), _ => { });
        // Against an unreachable host, CloseAsync must finish without throwing.
        await offline.CloseAsync(TimeSpan.FromSeconds(1));
    }

    [Theory]
    [InlineData("https://api.game.example/api/v1/guard/", true)]
    [InlineData("https://game.example/guard/", true)]
    [InlineData("http://127.0.0.1:5080/api/v1/guard/", true)]
    [InlineData("https://evilgame.example/", false)]
    [InlineData("http://api.game.example/", false)]
    [InlineData("ftp://127.0.0.1/", false)]
    [InlineData("not a url", false)]
    public void BaseUrlMustBeHttpsOnTheOfficialHostOrHttpOnLoopback(string url, bool allowed)
    {
        // Allowed are https on the official host or one of its subdomains, and http only on
        // 127.0.0.1. Refused are a host that merely ends in the same letters, plain http on the
        // official host, ftp and text that is not a URL.
        Assert.Equal(allowed, GuardClient.IsAllowedBaseUrl(url));
    }

    [Fact]
    public void FingerprintFollowsCriticalFilesOnly()
    {
        using var dir = new TempDir();
        // An empty folder gives an empty fingerprint, and once critical files exist it has 64
        // characters. Adding a file that is not critical inside system, or any file outside
        // system, leaves it unchanged, while editing L2.ini changes it.
        Assert.Equal("", ClientFingerprint.Compute(dir.Path));
        dir.Write("system/l2.exe", "game");
        dir.Write("system/L2.ini", "[Engine]");
        var first = ClientFingerprint.Compute(dir.Path);
        Assert.Equal(64, first.Length);

        dir.Write("system/notes.txt", "not critical");
        dir.Write("maps/a.dat", "outside system");
        Assert.Equal(first, ClientFingerprint.Compute(dir.Path));

        dir.Write("system/L2.ini", "[Engine] changed");
        Assert.NotEqual(first, ClientFingerprint.Compute(dir.Path));
    }
}
