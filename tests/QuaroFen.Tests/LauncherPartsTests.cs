/*
 * Checks smaller launcher parts. UserMessages.Classify maps exceptions to codes for the page, and
 * RemoteData fetches named JSON kinds from a base URL set by an environment variable.
 * ServerStatusChecker reduces a status JSON to online, offline or unknown, and GameLauncher starts
 * the client's executable. Network cases go through LoopbackServer, and the launcher case writes a
 * shell script under the client's system folder.
 */
using System.Text.Json;
using QuaroFen.Core;
using QuaroFen.Core.Configuration;
using QuaroFen.Core.Game;
using QuaroFen.Core.Status;

namespace QuaroFen.Tests;

public class LauncherPartsTests
{
    /// <summary>
    /// FileNotFoundException is an IOException but maps to CLIENT_NOT_FOUND. A
    /// PatchUnavailableException reports NO_INTERNET only when it wraps a name-resolution error.
    /// Other IOExceptions are told apart by their message or HResult, and TaskCanceledException and
    /// InvalidOperationException both give DOWNLOAD_FAILED.
    /// </summary>
    public static TheoryData<Exception, string> Errors() => new()
    {
        { new InsufficientDiskSpaceException(10, 5), "DISK_FULL" },
        { new ArchiveExtractException("bad"), "EXTRACT_FAILED" },
        { new HashMismatchException("bad"), "HASH_MISMATCH" },
        { new PatchUnavailableException("dns", new HttpRequestException(HttpRequestError.NameResolutionError)), "NO_INTERNET" },
        { new PatchUnavailableException("404"), "PATCH_UNAVAILABLE" },
        { new HttpRequestException(HttpRequestError.NameResolutionError), "NO_INTERNET" },
        { new HttpRequestException("refused"), "PATCH_UNAVAILABLE" },
        { new TaskCanceledException(), "DOWNLOAD_FAILED" },
        { new UnauthorizedAccessException(), "PERMISSION_DENIED" },
        { new IOException("There is not enough space on the disk."), "DISK_FULL" },
        { new IOException("locked", unchecked((int)0x80070020)), "FILE_LOCKED" },
        { new FileNotFoundException("missing"), "CLIENT_NOT_FOUND" },
        { new JsonException(), "MANIFEST_INVALID" },
        { new InvalidOperationException(), "DOWNLOAD_FAILED" },
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void ErrorsAreClassifiedForThePage(Exception error, string code)
    {
        Assert.Equal(code, UserMessages.Classify(error).Code);
    }

    [Fact]
    public async Task RemoteDataFetchesKnownKindsThroughTheLoopbackOverrideOnly()
    {
        using var server = new LoopbackServer();
        server.Put("data/news.json", "[{\"title\":\"Server opens\"}]");
        // The bosses body is over 140,000 characters, which the fetch below refuses as too large.
        server.Put("data/bosses.json", "[\"" + new string('x', 140_000) + "\"]");
        // The variable is set for the whole process and is not reset here, so it stays set for
        // later tests in the same run.
        Environment.SetEnvironmentVariable("L2BRISATO_REMOTE_DATA_BASE", server.BaseUrl + "data");

        var news = await RemoteData.FetchAsync("news", "r1");
        Assert.Equal("", news.Error);
        Assert.Equal("Server opens", news.Data!.Value[0].GetProperty("title").GetString());
        Assert.Equal("r1", news.RequestId);

        // The unknown kind is refused without a request, and its 80-character request id is cut to
        // 64. Only news, bosses and status reach the server, which is why exactly 3 requests are
        // recorded.
        var unknown = await RemoteData.FetchAsync("secrets", new string('r', 80));
        Assert.Equal(("unknown kind", 64), (unknown.Error, unknown.RequestId.Length));
        Assert.Equal("too large", (await RemoteData.FetchAsync("bosses", "r2")).Error);
        Assert.Equal("http 404", (await RemoteData.FetchAsync("status", "r3")).Error);
        Assert.Equal(3, server.Requests.Count);
    }

    [Theory]
    [InlineData("{\"online\":true,\"playersOnline\":42}", "online", 42)]
    [InlineData("{\"online\":false}", "offline", 0)]
    [InlineData("{\"players\":3}", "unknown", null)]
    [InlineData("not json", "unknown", null)]
    [InlineData(null, "unknown", null)]
    public async Task ServerStatusIsOnlineOfflineOrUnknown(string? body, string mode, int? players)
    {
        using var server = new LoopbackServer();
        if (body != null)
            server.Put("status.json", body);

        // With no body put, the server answers 404. That, a body without online, and text that is
        // not JSON all give unknown with no player count.
        var result = await new ServerStatusChecker().GetAsync(new LauncherConfig { StatusApiUrl = server.BaseUrl + "status.json" });

        Assert.Equal((mode, players), (result.Mode, result.PlayersOnline));
    }

    [Fact]
    public async Task GameLauncherStartsTheClientsExecutableInItsSystemFolder()
    {
        using var dir = new TempDir();
        var log = dir.Log();
        // Without system/l2.exe under the root, Start throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => new GameLauncher(dir.Path, log).Start());

        // The script writes its working directory to started.txt, so the test can see that the
        // process was started in the system folder. The Unix file mode call makes it executable.
        var exe = dir.Write("system/l2.exe", "#!/bin/sh\npwd > started.txt\nsleep 1\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        new GameLauncher(dir.Path, log).Start();

        var marker = dir.Combine("system", "started.txt");
        // Waits for the marker file for up to 50 × 100 ms, that is 5 seconds.
        for (var i = 0; i < 50 && !File.Exists(marker); i++)
            await Task.Delay(100);
        Assert.Equal(dir.Combine("system"), File.ReadAllText(marker).Trim());
        // The log was made by dir.Log, so the start line lands in LauncherLogs/launcher.log under
        // the client root.
        Assert.Contains("[PLAY] started pid=", File.ReadAllText(dir.Combine("LauncherLogs", "launcher.log")));
    }
}
