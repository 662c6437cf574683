/*
 * Tests rules with no I/O or only local I/O: PathGuard, ManifestMerge, DiskSpace arithmetic, when
 * BaseClientBootstrap needs the full package, VersionUtil ordering, LauncherConfig loading, and
 * MetadataSignature checks.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using QuaroFen.Core;
using QuaroFen.Core.Configuration;
using QuaroFen.Core.Manifest;
using QuaroFen.Core.Security;
using QuaroFen.Core.Update;

namespace QuaroFen.Tests;

public class RulesTests
{
    /// <summary>
    /// The refused cases are a parent step, a drive letter, a UNC prefix, a segment ending in a
    /// dot, whitespace only, and a rooted path. Each one must throw InvalidOperationException.
    /// </summary>
    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("C:/Windows/x.dll")]
    [InlineData("//server/share/x")]
    [InlineData("system./l2.exe")]
    [InlineData(" ")]
    [InlineData("/etc/passwd")]
    public void PathGuardRefusesPathsThatCouldLeaveTheRoot(string path)
    {
        Assert.Throws<InvalidOperationException>(() => PathGuard.ResolveInsideRoot("/tmp/game", path));
    }

    [Fact]
    public void PathGuardPlacesAPlainPathInsideTheRoot()
    {
        // A leading ./ is dropped, and the result is the full path below the root.
        Assert.Equal(Path.GetFullPath("/tmp/game/system/l2.exe"), PathGuard.ResolveInsideRoot("/tmp/game", "./system/l2.exe"));
    }

    [Fact]
    public void MergeLetsTheServerWinAndRecordsItsPatchPaths()
    {
        var inventory = new ClientManifest { ClientVersion = "1.0.0", Files = [TestData.Entry("system/L2.ini", "old"), TestData.Entry("a.txt", "a")] };
        var remote = new ClientManifest { ClientVersion = "", Files = [TestData.Entry("System/l2.ini", "new")] };

        // Paths match without regard to case. The remote "System/l2.ini" replaces the inventory's
        // "system/L2.ini", so the count stays 2, the remote hash wins, the inventory's spelling
        // goes into patchPaths, and the inventory's version is kept because the remote one is
        // empty.
        var merged = ManifestMerge.Merge(inventory, remote, out var patchPaths);

        Assert.Equal(2, merged.Files.Count);
        Assert.Equal(TestData.Entry("x", "new").Sha256, merged.Files.Single(f => f.Path.EndsWith("ini", StringComparison.OrdinalIgnoreCase)).Sha256);
        Assert.Contains("system/L2.ini", patchPaths);
        Assert.Equal("1.0.0", merged.ClientVersion);
        // A null inventory with a remote that has no BaseClient throws, and a remote with a
        // BaseClient has it carried into the result.
        Assert.Throws<InvalidOperationException>(() => ManifestMerge.Merge(null, new ClientManifest(), out _));
        Assert.NotNull(ManifestMerge.Merge(null, new ClientManifest { BaseClient = new BaseClientPackage() }, out _).BaseClient);
    }

    [Fact]
    public void DiskSpaceCountsArchiveExtractionMarginAndPartialDownloads()
    {
        using var dir = new TempDir();
        var pkg = new BaseClientPackage { Filename = "c.7z", SizeBytes = 1000, UncompressedBytes = 3000 };
        // Worked numbers: 1000 archive bytes plus 3000 uncompressed bytes is 4000, plus the
        // margin.
        Assert.Equal(4000 + DiskSpace.SafetyMarginBytes, DiskSpace.RequiredBytes(pkg));

        // The cache path's folder is created first so the 400-byte partial archive can be written.
        // 1000 − 400 leaves 600 still to download.
        Directory.CreateDirectory(Path.GetDirectoryName(DiskSpace.ArchiveCachePath(dir.Path, pkg))!);
        File.WriteAllBytes(DiskSpace.ArchiveCachePath(dir.Path, pkg), new byte[400]);
        Assert.Equal(600, DiskSpace.RemainingArchiveBytes(dir.Path, pkg));

        var missing = new FileCheckResult { Entry = new ManifestFileEntry { Size = 50 }, Exists = false };
        // One missing 50-byte file adds to the 600 remaining archive bytes, giving 650 plus the
        // margin. With nothing to repair the result is 0, with no margin at all.
        Assert.Equal(650 + DiskSpace.SafetyMarginBytes, DiskSpace.RequiredForRepair(dir.Path, pkg, [missing], []));
        Assert.Equal(0, DiskSpace.RequiredForRepair(dir.Path, pkg, [], []));
        // long.MaxValue bytes can never be free, so EnsureEnough throws.
        Assert.Throws<InsufficientDiskSpaceException>(() => DiskSpace.EnsureEnough(dir.Path, long.MaxValue));
    }

    [Fact]
    public void FullPackageIsNeededOnlyWhenNothingUsableIsInstalled()
    {
        using var dir = new TempDir();
        var log = dir.Log();
        var bootstrap = new BaseClientBootstrap(dir.Path, dir.Path, "system/l2.exe", new DownloadManager(new HttpClient(), log), log);
        var manifest = new ClientManifest { BaseClient = new BaseClientPackage { Url = "https://x/c.7z", SizeBytes = 10 } };

        // A package without a Url never needs the full download, but one with a Url and nothing
        // installed does. One existing checked file is enough to avoid it, and so is an installed
        // executable with a complete install state. An extracting state counts as an incomplete
        // install.
        Assert.False(bootstrap.NeedsFullPackage(new ClientManifest { BaseClient = new BaseClientPackage { SizeBytes = 10 } }));
        Assert.True(bootstrap.NeedsFullPackage(manifest));
        Assert.False(bootstrap.NeedsFullPackage(manifest, [new FileCheckResult { Exists = true }]));

        dir.Write("system/l2.exe", "x");
        InstallState.Save(dir.Path, new InstallState { Status = "complete" });
        Assert.False(bootstrap.NeedsFullPackage(manifest));
        InstallState.Save(dir.Path, new InstallState { Status = "extracting" });
        Assert.True(bootstrap.HasIncompleteInstall());
    }

    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.0.10", "1.0.9", 1)]
    [InlineData("garbage", "0.0.0", 0)]
    public void VersionsCompareByNumberWithMissingPartsAsZero(string left, string right, int sign)
    {
        Assert.Equal(sign, Math.Sign(VersionUtil.Compare(left, right)));
    }

    [Fact]
    public void ConfigLoadingWritesDefaultsAddsGuardPrefersDevFileAndTakesTheRootOverride()
    {
        using var dir = new TempDir();
        // The first load writes launcher-config.json with defaults, Guard enabled among them, and
        // a reload keeps Guard enabled.
        var created = LauncherConfig.LoadFromDirectory(dir.Path);
        Assert.True(File.Exists(dir.Combine("launcher-config.json")));
        Assert.Equal("https://game.example", created.WebsiteUrl);
        Assert.True(created.Guard.Enabled);
        Assert.True(LauncherConfig.LoadFromDirectory(dir.Path).Guard.Enabled);

        // An older file without Guard gets Guard written back into it, while unknown keys such as
        // Custom are kept.
        var path = dir.Write("old/launcher-config.json", "{\"ClientRoot\":\"D:/Games/L2\",\"Custom\":1}");
        var old = LauncherConfig.Load(path);
        Assert.True(old.Guard.Enabled);
        var written = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal(1, (int)written["Custom"]!);
        Assert.NotNull(written["Guard"]);

        // The dev file's ClientRoot wins over the main file, and SELREREX_CLIENT_ROOT wins over
        // both. The variable is cleared in finally because it affects the whole process.
        dir.Write("launcher-config.dev.json", "{\"ClientRoot\":\"dev\",\"Guard\":{}}");
        Assert.Equal("dev", LauncherConfig.LoadFromDirectory(dir.Path).ClientRoot);
        Environment.SetEnvironmentVariable("SELREREX_CLIENT_ROOT", "/override");
        try
        {
            Assert.Equal("/override", LauncherConfig.LoadFromDirectory(dir.Path).ClientRoot);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELREREX_CLIENT_ROOT", null);
        }
    }

    [Fact]
    public void MetadataSignatureAcceptsAPssSignatureFromAStrongKeyOnly()
    {
        var data = "{\"clientVersion\":\"1.0.0\"}"u8.ToArray();
        using var key = RSA.Create(3072);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        // A 3072-bit key signs with PSS over SHA-256. Verify accepts the signature, rejects
        // tampered data, and rejects a 2048-bit key even when its signature is valid.
        var signature = key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

        MetadataSignature.Verify(data, signature, pem);
        Assert.Throws<PatchUnavailableException>(() => MetadataSignature.Verify("tampered"u8, signature, pem));
        using var weak = RSA.Create(2048);
        Assert.Throws<PatchUnavailableException>(() => MetadataSignature.Verify(data, weak.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss), weak.ExportSubjectPublicKeyInfoPem()));
    }
}
