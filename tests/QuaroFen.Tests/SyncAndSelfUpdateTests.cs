/*
 * Tests three parts of the sync flow. ManifestClient downloads the manifest and resolves file
 * URLs. StartupFastPath, with SyncState and ManifestFingerprint, decides whether the full scan can
 * be skipped. SelfUpdateService reads the launcher version, downloads and checks the package,
 * unpacks it, and cleans up afterwards.
 */
using System.IO.Compression;
using System.Text.Json;
using QuaroFen.Core;
using QuaroFen.Core.Configuration;
using QuaroFen.Core.Manifest;
using QuaroFen.Core.Update;

namespace QuaroFen.Tests;

public class SyncAndSelfUpdateTests
{
    [Fact]
    public async Task ManifestDownloadsAndFileUrlsComeFromTheEntryOrThePatchBase()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer();
        var remote = new ClientManifest { ClientVersion = "1.2.0", Files = [TestData.Entry("system/l2.exe", "x")] };
        server.Put("manifest.json", JsonSerializer.Serialize(remote));
        var client = new ManifestClient(new HttpClient(), dir.Log());

        var manifest = await client.DownloadAsync(server.BaseUrl + "manifest.json");
        Assert.Equal("1.2.0", manifest.ClientVersion);
        // A missing manifest and an http URL on another host both throw PatchUnavailableException.
        await Assert.ThrowsAsync<PatchUnavailableException>(() => client.DownloadAsync(server.BaseUrl + "missing.json"));
        await Assert.ThrowsAsync<PatchUnavailableException>(() => client.DownloadAsync("http://patch.example/manifest.json"));

        var config = new LauncherConfig { PatchBaseUrl = server.BaseUrl + "files" };
        // Without an entry Url, the path is joined to PatchBaseUrl with backslashes turned into
        // slashes, the space as %20 and # as %23. Unescaped, # would start a fragment.
        Assert.Equal(server.BaseUrl + "files/system/my%20file%231.dat",
            ManifestClient.ResolveFileUrl(config, new ManifestFileEntry { Path = "system\\my file#1.dat" }));
        // An entry's own https Url is used as given, while an http one is refused.
        Assert.Equal("https://cdn.example/x.dat",
            ManifestClient.ResolveFileUrl(config, new ManifestFileEntry { Path = "x.dat", Url = "https://cdn.example/x.dat" }));
        Assert.Throws<PatchUnavailableException>(() =>
            ManifestClient.ResolveFileUrl(config, new ManifestFileEntry { Path = "x.dat", Url = "http://cdn.example/x.dat" }));
    }

    [Fact]
    public void FastPathSkipsTheScanOnlyForAnUnchangedManifestOnACompleteInstall()
    {
        using var dir = new TempDir();
        var remote = new ClientManifest { ClientVersion = "1.0.0", Files = [TestData.Entry("a.txt", "a")] };
        // A folder with no saved state gives an empty fingerprint.
        Assert.Equal("", SyncState.Load(dir.Path).LastAppliedFingerprint);
        SyncState.Save(dir.Path, new SyncState { LastAppliedFingerprint = ManifestFingerprint.ForRemote(remote) });

        // A JSON round trip gives an equal fingerprint, so it depends on the content rather than
        // on the object.
        var same = JsonSerializer.Deserialize<ClientManifest>(JsonSerializer.Serialize(remote))!;
        var last = SyncState.Load(dir.Path).LastAppliedFingerprint;
        // Only the flags (true, false, true) together with equal fingerprints allow the skip. A
        // changed size or version changes the fingerprint, flipping any one flag forbids the skip,
        // and so do empty fingerprints even when they are equal.
        Assert.True(StartupFastPath.CanSkipFullScan(true, false, true, ManifestFingerprint.ForRemote(same), last));

        same.Files[0].Size = 2;
        Assert.False(StartupFastPath.CanSkipFullScan(true, false, true, ManifestFingerprint.ForRemote(same), last));
        var newer = new ClientManifest { ClientVersion = "1.0.1", Files = [TestData.Entry("a.txt", "a")] };
        Assert.False(StartupFastPath.CanSkipFullScan(true, false, true, ManifestFingerprint.ForRemote(newer), last));
        Assert.False(StartupFastPath.CanSkipFullScan(true, true, true, last, last));
        Assert.False(StartupFastPath.CanSkipFullScan(true, false, false, last, last));
        Assert.False(StartupFastPath.CanSkipFullScan(false, false, true, last, last));
        Assert.False(StartupFastPath.CanSkipFullScan(true, false, true, "", ""));

        // A corrupt state file loads as empty instead of throwing.
        File.WriteAllText(SyncState.PathFor(dir.Path), "{broken");
        Assert.Equal("", SyncState.Load(dir.Path).LastAppliedFingerprint);
    }

    [Fact]
    public async Task SelfUpdateReadsTheVersionDownloadsCheckedPackageAndUnpacksIt()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer();
        // The package holds a file named like the running process, because DownloadAndExtractAsync
        // returns the path of that name in the unpacked folder.
        var launcherName = Path.GetFileName(Environment.ProcessPath!);
        dir.Write("pkg/" + launcherName, "new launcher");
        dir.Write("pkg/Ui/index.html", "<html>");
        ZipFile.CreateFromDirectory(dir.Combine("pkg"), dir.Combine("pkg.zip"));
        var zip = File.ReadAllBytes(dir.Combine("pkg.zip"));
        server.Files["launcher/pkg.zip"] = zip;
        server.Put("launcher/version.json", JsonSerializer.Serialize(new LauncherVersionInfo
        {
            Version = "1.0.7", DownloadUrl = server.BaseUrl + "launcher/pkg.zip", Sha256 = TestData.Sha(zip), Size = zip.Length,
        }));
        var exeDir = dir.Combine("launcher");
        var service = new SelfUpdateService(new HttpClient(), dir.Log());

        var info = await service.FetchAsync(server.BaseUrl + "launcher/version.json");
        Assert.True(VersionUtil.IsNewer(info!.Version, "1.0.6"));
        var newExe = await service.DownloadAndExtractAsync(info, exeDir, null);

        // The package is unpacked to updates/<version> below the launcher folder, here
        // updates/1.0.7.
        Assert.Equal(Path.Combine(exeDir, "updates", "1.0.7", launcherName), newExe);
        Assert.Equal("new launcher", File.ReadAllText(newExe));
        Assert.True(File.Exists(Path.Combine(exeDir, "updates", "1.0.7", "Ui", "index.html")));

        info.Version = "1.0.8";
        info.Sha256 = new string('a', 64);
        // With a wrong hash the call throws HashMismatchException and leaves no updates/1.0.8
        // folder behind.
        await Assert.ThrowsAsync<HashMismatchException>(() => service.DownloadAndExtractAsync(info, exeDir, null));
        Assert.False(Directory.Exists(Path.Combine(exeDir, "updates", "1.0.8")));

        dir.Write("launcher/.update-backup/QuaroFen.exe", "old");
        // CleanupBackup removes both .update-backup and updates.
        SelfUpdateService.CleanupBackup(exeDir);
        Assert.False(Directory.Exists(Path.Combine(exeDir, ".update-backup")));
        Assert.False(Directory.Exists(Path.Combine(exeDir, "updates")));
    }
}
