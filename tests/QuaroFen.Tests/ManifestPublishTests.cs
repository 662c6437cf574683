/*
 * Runs ManifestPublish's Main in process on a client folder, then reads out/manifest.json and
 * out/files to see which files were published and with what hash. The first case checks the
 * default skips and --exclude, and the second checks an --include list.
 */
using System.Text.Json;
using QuaroFen.Core.Manifest;

namespace QuaroFen.Tests;

public class ManifestPublishTests
{
    [Fact]
    public async Task ExamplePublishesTheManifestAndManagedFiles()
    {
        using var dir = new TempDir();
        dir.Write("client/system/l2.exe", "game");
        dir.Write("client/System/User.ini", "player settings");
        dir.Write("client/logs/today.txt", "log");
        dir.Write("client/mylogs/keep.txt", "keep");
        dir.Write("client/extra/skip.txt", "extra");

        Assert.Equal(0, await ManifestPublish.Program.Main([dir.Combine("client"), dir.Combine("out"), "--version", "2.1.0", "--exclude", "extra"]));

        var manifest = JsonSerializer.Deserialize<ClientManifest>(File.ReadAllText(dir.Combine("out", "manifest.json")))!;
        Assert.Equal("2.1.0", manifest.ClientVersion);
        // Paths come out sorted and with forward slashes. logs, System/User.ini and the excluded
        // extra folder are absent, while mylogs, whose name only contains logs, is kept.
        Assert.Equal(["mylogs/keep.txt", "system/l2.exe"], manifest.Files.Select(f => f.Path));
        Assert.Equal(TestData.Sha("game"u8.ToArray()), manifest.Files[1].Sha256);
        Assert.Equal("game", File.ReadAllText(dir.Combine("out", "files", "system", "l2.exe")));
        Assert.False(File.Exists(dir.Combine("out", "files", "logs", "today.txt")));
    }

    [Fact]
    public async Task ExampleWithAnIncludeListTakesOnlyListedFilesAndFailsOnAMissingOne()
    {
        using var dir = new TempDir();
        dir.Write("client/system/l2.exe", "game");
        dir.Write("client/other.txt", "other");
        // The list's # line is skipped and the quotes around the path are dropped, so exactly
        // system/l2.exe is published.
        var list = dir.Write("list.txt", "# published\n\"system/l2.exe\"\n");

        Assert.Equal(0, await ManifestPublish.Program.Main([dir.Combine("client"), dir.Combine("out"), "--include", list]));
        var manifest = JsonSerializer.Deserialize<ClientManifest>(File.ReadAllText(dir.Combine("out", "manifest.json")))!;
        Assert.Equal(["system/l2.exe"], manifest.Files.Select(f => f.Path));

        File.AppendAllText(list, "missing.dat\n");
        // A listed file that does not exist makes Main throw FileNotFoundException instead of
        // returning an exit code.
        await Assert.ThrowsAsync<FileNotFoundException>(() => ManifestPublish.Program.Main([dir.Combine("client"), dir.Combine("out2"), "--include", list]));
    }
}
