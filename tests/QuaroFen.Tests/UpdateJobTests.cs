/*
 * Tests the update work on a client folder. UpdateEngine checks files against a manifest and
 * repairs them from the patch server, and quick checks differ from full ones. BaseClientBootstrap
 * installs from a 7z package and repairs from it. SevenZipArchive checks an archive's listing
 * before extracting, and DownloadManager checks hash and size and resumes partial downloads.
 */
using System.Text;
using QuaroFen.Core;
using QuaroFen.Core.Configuration;
using QuaroFen.Core.Manifest;
using QuaroFen.Core.Update;

namespace QuaroFen.Tests;

public class UpdateJobTests
{
    [Fact]
    public async Task CheckFindsBrokenFilesAndRepairFetchesThemFromThePatchServer()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer();
        var root = dir.Combine("Game");
        // Against the files on disk, l2.exe matches and Interface.u has the same length but other
        // bytes. zone.dat is missing, and readme.txt is longer. That gives the reasons ok, hash,
        // missing and size, in manifest order.
        var contents = new Dictionary<string, string>
        {
            ["system/l2.exe"] = "game binary",
            ["system/Interface.u"] = "interface v2",
            ["maps/new/zone.dat"] = "new zone",
            ["readme.txt"] = "hello",
        };
        var manifest = new ClientManifest { Files = contents.Select(c => TestData.Entry(c.Key, c.Value)).ToList() };
        foreach (var (path, text) in contents)
            server.Put("files/" + path, text);
        dir.Write("Game/system/l2.exe", "game binary");
        dir.Write("Game/system/Interface.u", "interface v1");
        dir.Write("Game/readme.txt", "hello, world");

        var log = dir.Log();
        var engine = new UpdateEngine(root, log, new DownloadManager(new HttpClient(), log));
        var check = await engine.CheckAsync(manifest, CheckMode.Full, null);
        Assert.Equal(
            ["ok", "hash", "missing", "size"],
            check.Select(c => c.Reason));

        var config = new LauncherConfig { PatchBaseUrl = server.BaseUrl + "files" };
        var broken = check.Where(c => c.NeedsRepair).ToList();
        // File URLs come from PatchBaseUrl. Afterwards a new full check finds nothing to repair,
        // and zone.dat was created together with its missing folders.
        await engine.RepairAsync(broken, e => ManifestClient.ResolveFileUrl(config, e), 2, null);

        Assert.All(await engine.CheckAsync(manifest, CheckMode.Full, null), c => Assert.False(c.NeedsRepair));
        Assert.Equal("new zone", File.ReadAllText(Path.Combine(root, "maps", "new", "zone.dat")));
    }

    [Fact]
    public async Task QuickCheckTrustsCachedHashesExceptForCriticalFiles()
    {
        using var dir = new TempDir();
        var root = dir.Combine("Game");
        var manifest = new ClientManifest { Files = [TestData.Entry("system/l2.exe", "aaaa"), TestData.Entry("notes.txt", "bbbb")] };
        var exe = dir.Write("Game/system/l2.exe", "aaaa");
        var notes = dir.Write("Game/notes.txt", "bbbb");
        var log = dir.Log();
        var engine = new UpdateEngine(root, log, new DownloadManager(new HttpClient(), log));
        // The first full check establishes what a later quick check compares against.
        await engine.CheckAsync(manifest, CheckMode.Full, null);

        // Same size and write time, other bytes: only the critical file is hashed again.
        foreach (var file in new[] { exe, notes })
        {
            var stamp = File.GetLastWriteTimeUtc(file);
            File.WriteAllText(file, "zzzz");
            File.SetLastWriteTimeUtc(file, stamp);
        }

        var quick = await engine.CheckAsync(manifest, CheckMode.Quick, null);
        // The quick check still hashes the critical l2.exe and finds the change, but reports
        // notes.txt as ok. The full check hashes both.
        Assert.Equal(["hash", "ok"], quick.Select(c => c.Reason));
        var full = await engine.CheckAsync(manifest, CheckMode.Full, null);
        Assert.Equal(["hash", "hash"], full.Select(c => c.Reason));
    }

    [Fact]
    public async Task BaseClientInstallDownloadsExtractsRestoresSeedsAndMarksComplete()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer();
        dir.Write("pack/system/l2.exe", "game binary");
        dir.Write("pack/system/L2.ini", "[Engine]");
        // The archive packs the contents of pack. UncompressedBytes 19 is "game binary" (11 bytes)
        // plus "[Engine]" (8 bytes).
        TestData.SevenZip(dir.Combine("pack"), "a", "-bd", "../client.7z", ".");
        var archive = File.ReadAllBytes(dir.Combine("client.7z"));
        server.Files["client.7z"] = archive;
        // The file under ClientSeeds in the launcher folder must appear in the client root after
        // install.
        dir.Write("launcher/ClientSeeds/system/User.ini", "[User]");
        var root = dir.Combine("Game");
        var pkg = new BaseClientPackage
        {
            Version = "1.0.0", Filename = "client.7z", Url = server.BaseUrl + "client.7z",
            Sha256 = TestData.Sha(archive), SizeBytes = archive.Length, UncompressedBytes = 19,
        };
        var log = dir.Log();
        var bootstrap = new BaseClientBootstrap(root, dir.Combine("launcher"), "system/l2.exe", new DownloadManager(new HttpClient(), log), log);
        Assert.True(bootstrap.NeedsFullPackage(new ClientManifest { BaseClient = pkg }));

        await bootstrap.InstallAsync(pkg, null);

        Assert.Equal("game binary", File.ReadAllText(Path.Combine(root, "system", "l2.exe")));
        Assert.Equal("[User]", File.ReadAllText(Path.Combine(root, "system", "User.ini")));
        // After install the state is complete and the cached archive has been deleted.
        Assert.True(InstallState.Load(root).IsComplete);
        Assert.False(File.Exists(DiskSpace.ArchiveCachePath(root, pkg)));

        // Check for updates: a broken base file is restored from the archive alone.
        File.WriteAllText(Path.Combine(root, "system", "L2.ini"), "broken");
        // Only the listed path is restored, and it gets its packed contents back.
        await bootstrap.RepairFromArchiveAsync(pkg, ["system/L2.ini"], null);
        Assert.Equal("[Engine]", File.ReadAllText(Path.Combine(root, "system", "L2.ini")));
    }

    [Fact]
    public async Task ListingCheckRefusesAnEntryThatEscapesTheRootBeforeExtracting()
    {
        using var dir = new TempDir();
        dir.Write("pack/system/l2.exe", "x");
        dir.Write("pack/evil.txt", "y");
        TestData.SevenZip(dir.Combine("pack"), "a", "-bd", "../bad.7z", ".");
        // Renaming evil.txt inside the archive to ../evil.txt gives a listing entry that points
        // outside the root.
        TestData.SevenZip(dir.Path, "rn", "-bd", "bad.7z", "evil.txt", "../evil.txt");
        var sevenZip = SevenZipArchive.ResolveSevenZip(dir.Path);
        var root = dir.Combine("Game");

        // The second call passes a text file rather than an archive, which must also fail. The
        // root folder is never created, which shows the check runs before any extraction.
        await Assert.ThrowsAsync<ArchiveExtractException>(() => SevenZipArchive.ValidateListingAsync(sevenZip, dir.Combine("bad.7z"), root));
        await Assert.ThrowsAsync<ArchiveExtractException>(() => SevenZipArchive.ValidateListingAsync(sevenZip, dir.Combine("pack", "evil.txt"), root));
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public async Task DownloadRefusesWrongHashAndWrongSizeAndKeepsNothingButTakesAnUnknownSize()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer();
        server.Put("f.bin", "payload");
        var log = dir.Log();
        var downloads = new DownloadManager(new HttpClient(), log);
        var dest = dir.Combine("f.bin");

        // The first call has the right length but a wrong hash, and the second has the right hash
        // but a declared size of 3. Both throw HashMismatchException, and nothing is left in the
        // folder, not even a partial file.
        await Assert.ThrowsAsync<HashMismatchException>(() => downloads.DownloadAndInstallAsync(server.BaseUrl + "f.bin", dest, new string('0', 64), 7, null, default));
        await Assert.ThrowsAsync<HashMismatchException>(() => downloads.DownloadAndInstallAsync(server.BaseUrl + "f.bin", dest, TestData.Sha(Encoding.UTF8.GetBytes("payload")), 3, null, default));
        Assert.Empty(Directory.GetFiles(dir.Path));

        // A declared size of 0 is accepted as unknown, and the file is installed.
        await downloads.DownloadAndInstallAsync(server.BaseUrl + "f.bin", dest, TestData.Sha(Encoding.UTF8.GetBytes("payload")), 0, null, default);
        Assert.Equal("payload", File.ReadAllText(dest));
    }

    [Fact]
    public async Task DownloadResumesAPartialFileWithARangeRequest()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer();
        server.Put("f.bin", "0123456789");
        var dest = dir.Combine("f.bin");
        // The partial file sits beside the destination with the .download suffix and holds the
        // first 5 bytes.
        File.WriteAllText(dest + ".download", "01234");
        var log = dir.Log();

        await new DownloadManager(new HttpClient(), log).DownloadAndInstallAsync(
            server.BaseUrl + "f.bin", dest, TestData.Sha(Encoding.UTF8.GetBytes("0123456789")), 10, null, default);

        Assert.Equal("0123456789", File.ReadAllText(dest));
        // One HEAD and one GET are made. The result is the full 10 bytes, so the GET must have
        // asked for the range from byte 5.
        Assert.Equal(["HEAD f.bin", "GET f.bin"], server.Requests);
    }
}
