/*
 * Decides whether the full base client archive must be fetched, and installs or partially restores
 * the client from it. A full install records its progress in InstallState as "downloading", then
 * "extracting", then "complete", so an interrupted run is seen by HasIncompleteInstall on the next
 * start; MarkFailed records a failure. The archive is downloaded through DownloadManager into a
 * cache folder under the client root, its listing is checked, then it is extracted and deleted and
 * seed files are restored. The cache path and default archive name match
 * DiskSpace.ArchiveCachePath.
 */
using QuaroFen.Core.Game;
using QuaroFen.Core.Logging;
using QuaroFen.Core.Manifest;
using QuaroFen.Core.Net;

namespace QuaroFen.Core.Update;

public sealed class BaseClientBootstrap
{
    private readonly string _clientRoot;
    private readonly string _exeDirectory;
    private readonly string _gameExecutable;
    private readonly DownloadManager _downloads;
    private readonly LauncherLog _log;

    public BaseClientBootstrap(string clientRoot, string exeDirectory, string gameExecutable, DownloadManager downloads, LauncherLog log)
    {
        _clientRoot = clientRoot;
        _exeDirectory = exeDirectory;
        _gameExecutable = gameExecutable;
        _downloads = downloads;
        _log = log;
    }

    public bool NeedsFullPackage(ClientManifest manifest)
        => NeedsFullPackage(manifest, Array.Empty<FileCheckResult>());

    /// <summary>
    /// An unreadable state file loads as "failed", so it also counts as an incomplete install.
    /// </summary>
    public bool HasIncompleteInstall()
    {
        var state = InstallState.Load(_clientRoot);
        return state.Status is "downloading" or "extracting" or "failed";
    }

    /// <summary>
    /// The game executable alone is enough; otherwise any checked entry that exists on disk counts,
    /// and an empty check list gives false.
    /// </summary>
    public bool HasUsableExistingFiles(IReadOnlyList<FileCheckResult> check)
    {
        var gamePath = Path.Combine(_clientRoot, _gameExecutable);
        if (File.Exists(gamePath)) return true;
        return check.Any(c => c.Exists);
    }

    /// <summary>
    /// Returns false when there is no usable package (missing, zero size or blank URL), when the
    /// state is complete and the executable is present, or when any existing files are found. With
    /// a valid package and neither the executable nor any checked file on disk, the full package is
    /// requested.
    /// </summary>
    public bool NeedsFullPackage(ClientManifest manifest, IReadOnlyList<FileCheckResult> check)
    {
        var pkg = manifest?.BaseClient;
        if (pkg is null || pkg.SizeBytes <= 0 || string.IsNullOrWhiteSpace(pkg.Url))
        {
            return false;
        }

        var state = InstallState.Load(_clientRoot);
        var gamePath = Path.Combine(_clientRoot, _gameExecutable);

        if (state.IsComplete && File.Exists(gamePath))
        {
            return false;
        }

        if (HasUsableExistingFiles(check))
        {
            return false;
        }

        if (!File.Exists(gamePath))
        {
            return true;
        }

        if (check.Count == 0)
        {
            return true;
        }

        var missing = check.Count(c => !c.Exists);
        return missing >= Math.Max(1, check.Count / 2);
    }

    public async Task InstallAsync(BaseClientPackage pkg, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken = default)
    {
        // Both checks run before the client root, cache folder or state file are touched, so if
        // either throws nothing is created.
        UrlPolicy.EnsureAllowed(pkg.Url, "Base client");
        EnsureDiskSpace(pkg);

        Directory.CreateDirectory(_clientRoot);
        var cacheDir = Path.Combine(_clientRoot, ".selrerex", "cache");
        Directory.CreateDirectory(cacheDir);

        var archiveName = string.IsNullOrWhiteSpace(pkg.Filename) ? "SelreRex-Client.7z" : Path.GetFileName(pkg.Filename);
        var archivePath = Path.Combine(cacheDir, archiveName);
        var sevenZip = SevenZipArchive.ResolveSevenZip(_exeDirectory);

        // Recorded before the download, so a crash or cancel mid-transfer leaves "downloading" on
        // disk for HasIncompleteInstall to report.
        InstallState.Save(_clientRoot, new InstallState
        {
            Status = "downloading",
            BaseVersion = pkg.Version,
            PackageSha256 = pkg.Sha256,
        });

        progress?.Report(new UpdateProgress
        {
            Status = "Downloading game files...",
            CurrentFile = archiveName,
            BytesTotal = pkg.SizeBytes,
        });

        await _downloads.DownloadAndInstallAsync(
            pkg.Url,
            archivePath,
            pkg.Sha256,
            pkg.SizeBytes,
            new Progress<DownloadProgress>(p =>
            {
                progress?.Report(new UpdateProgress
                {
                    Status = "Downloading game files...",
                    CurrentFile = archiveName,
                    BytesDone = p.BytesReceived,
                    BytesTotal = p.TotalBytes > 0 ? p.TotalBytes : pkg.SizeBytes,
                    BytesPerSecond = p.BytesPerSecond,
                });
            }),
            cancellationToken);

        // Reached only after the downloader returned, which happens only after its size and hash
        // checks passed.
        InstallState.Save(_clientRoot, new InstallState
        {
            Status = "extracting",
            BaseVersion = pkg.Version,
            PackageSha256 = pkg.Sha256,
        });

        progress?.Report(new UpdateProgress { Status = "Verifying archive...", CurrentFile = archiveName });
        await SevenZipArchive.ValidateListingAsync(sevenZip, archivePath, _clientRoot, cancellationToken);

        progress?.Report(new UpdateProgress { Status = "Extracting game files...", CurrentFile = archiveName });
        // Extraction reports a percentage, passed on as BytesDone out of a BytesTotal of 100, so
        // 42 means 42 percent, not bytes.
        await SevenZipArchive.ExtractAsync(
            sevenZip,
            archivePath,
            _clientRoot,
            new Progress<int>(pct => progress?.Report(new UpdateProgress
            {
                Status = "Extracting game files...",
                CurrentFile = archiveName,
                BytesDone = pct,
                BytesTotal = 100,
            })),
            cancellationToken);

        TryDelete(archivePath);

        GameClientSeeds.RestoreMissing(_clientRoot, _exeDirectory, _log);

        // Written last, so "complete" is stored only after extraction and seed restore both
        // finished without throwing.
        InstallState.Save(_clientRoot, new InstallState
        {
            Status = "complete",
            BaseVersion = pkg.Version,
            PackageSha256 = pkg.Sha256,
        });

        _log.Info($"Base client extract complete version={pkg.Version}");
    }

    public async Task RepairFromArchiveAsync(
        BaseClientPackage pkg,
        IReadOnlyList<string> relativePaths,
        IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        // An empty list returns before any URL, disk or file work.
        if (relativePaths.Count == 0)
        {
            return;
        }

        UrlPolicy.EnsureAllowed(pkg.Url, "Base client");

        Directory.CreateDirectory(_clientRoot);
        var cacheDir = Path.Combine(_clientRoot, ".selrerex", "cache");
        Directory.CreateDirectory(cacheDir);

        var archiveName = string.IsNullOrWhiteSpace(pkg.Filename) ? "SelreRex-Client.7z" : Path.GetFileName(pkg.Filename);
        var archivePath = Path.Combine(cacheDir, archiveName);
        var sevenZip = SevenZipArchive.ResolveSevenZip(_exeDirectory);

        // A cached archive is reused when its length equals the package size; only the length is
        // compared here, not the hash. Otherwise free space for the missing archive bytes plus the
        // safety margin is checked and the archive is downloaded.
        if (!(File.Exists(archivePath) && new FileInfo(archivePath).Length == pkg.SizeBytes))
        {
            var remaining = DiskSpace.RemainingArchiveBytes(_clientRoot, pkg) + DiskSpace.SafetyMarginBytes;
            DiskSpace.EnsureEnough(_clientRoot, remaining);

            progress?.Report(new UpdateProgress
            {
                Status = "Downloading game files...",
                CurrentFile = archiveName,
                BytesTotal = pkg.SizeBytes,
            });

            await _downloads.DownloadAndInstallAsync(
                pkg.Url,
                archivePath,
                pkg.Sha256,
                pkg.SizeBytes,
                new Progress<DownloadProgress>(p =>
                {
                    progress?.Report(new UpdateProgress
                    {
                        Status = "Downloading game files...",
                        CurrentFile = archiveName,
                        BytesDone = p.BytesReceived,
                        BytesTotal = p.TotalBytes > 0 ? p.TotalBytes : pkg.SizeBytes,
                        BytesPerSecond = p.BytesPerSecond,
                    });
                }),
                cancellationToken);
        }

        progress?.Report(new UpdateProgress { Status = "Restoring missing game files...", CurrentFile = archiveName });
        await SevenZipArchive.ExtractFilesAsync(sevenZip, archivePath, _clientRoot, relativePaths, cancellationToken);
        // Unlike InstallAsync, no InstallState is written, and the cached archive is deleted after
        // the partial extract, so a later repair downloads it again.
        TryDelete(archivePath);
        GameClientSeeds.RestoreMissing(_clientRoot, _exeDirectory, _log);
        _log.Info($"Restored {relativePaths.Count} base files from package");
    }

    /// <summary>
    /// Replaces the whole state file, so any base version and package hash recorded earlier are
    /// dropped.
    /// </summary>
    public static void MarkFailed(string clientRoot, string error)
    {
        InstallState.Save(clientRoot, new InstallState { Status = "failed", Error = error });
    }

    private void EnsureDiskSpace(BaseClientPackage pkg)
    {
        DiskSpace.EnsureEnough(_clientRoot, pkg);
    }

    /// <summary>
    /// Swallows every error so a failed cleanup never fails the install; the file then stays in the
    /// cache.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
