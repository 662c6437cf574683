using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using QuaroFen.Core.Logging;
using QuaroFen.Core.Manifest;
using QuaroFen.Core.Net;
using QuaroFen.Core.Security;

namespace QuaroFen.Core.Update;

/// <summary>
/// Launcher self-update: reads the version file, fetches and unpacks the new package under
/// updates/, then hands over to CyroMex, which swaps the files once the launcher has exited.
/// </summary>
public sealed class SelfUpdateService
{
    private static readonly string UpdaterName = OperatingSystem.IsWindows() ? "CyroMex.exe" : "CyroMex";
    private readonly HttpClient _http;
    private readonly LauncherLog _log;

    public SelfUpdateService(HttpClient http, LauncherLog log)
    {
        _http = http;
        _log = log;
    }

    private static string LauncherFileName => Path.GetFileName(Environment.ProcessPath ?? "QuaroFen.exe");

    /// <summary>
    /// Removes CyroMex's backup and the unpacked packages of a finished update; best effort.
    /// </summary>
    public static void CleanupBackup(string exeDirectory)
    {
        foreach (var folder in new[] { ".update-backup", "updates" })
        {
            try
            {
                var path = Path.Combine(exeDirectory, folder);
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
            }
            catch
            {
            }
        }
    }

    public async Task<LauncherVersionInfo?> FetchAsync(string url, CancellationToken cancellationToken = default)
    {
        UrlPolicy.EnsureAllowed(url, "Launcher version");
        using var response = await _http.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new PatchUnavailableException($"Launcher version check failed (HTTP {(int)response.StatusCode}).");
        return JsonSerializer.Deserialize<LauncherVersionInfo>(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>
    /// Returns the path of the new launcher executable inside updates/&lt;version&gt;/.
    /// </summary>
    public async Task<string> DownloadAndExtractAsync(LauncherVersionInfo info, string exeDirectory, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken = default)
    {
        UrlPolicy.EnsureAllowed(info.DownloadUrl, "Launcher package");
        var updates = Path.Combine(exeDirectory, "updates");
        var target = PathGuard.ResolveInsideRoot(updates, info.Version);
        var package = target + ".zip";
        var name = "launcher " + info.Version;

        await new DownloadManager(_http, _log).DownloadAndInstallAsync(
            info.DownloadUrl,
            package,
            info.Sha256,
            info.Size,
            new Progress<DownloadProgress>(p => progress?.Report(new UpdateProgress
            {
                Status = "Downloading launcher update...",
                CurrentFile = name,
                BytesDone = p.BytesReceived,
                BytesTotal = p.TotalBytes,
                BytesPerSecond = p.BytesPerSecond,
            })),
            cancellationToken);

        progress?.Report(new UpdateProgress { Status = "Unpacking launcher update...", CurrentFile = name });
        if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);
        ZipFile.ExtractToDirectory(package, target);

        var newExe = Path.Combine(target, LauncherFileName);
        if (!File.Exists(newExe))
            throw new InvalidOperationException($"The launcher package has no {LauncherFileName}.");
        _log.Info($"Launcher update {info.Version} unpacked to {target}");
        return newExe;
    }

    /// <summary>
    /// Prefers the CyroMex that came in the package, so the updater never replaces its own
    /// running file.
    /// </summary>
    public void StartExternalUpdater(string newExe, string exeDirectory)
    {
        var from = Path.GetDirectoryName(Path.GetFullPath(newExe))!;
        var updater = Path.Combine(from, UpdaterName);
        if (!File.Exists(updater))
            updater = Path.Combine(exeDirectory, UpdaterName);
        if (!File.Exists(updater))
            throw new FileNotFoundException("The launcher updater was not found.", updater);

        var start = new ProcessStartInfo { FileName = updater, UseShellExecute = false, WorkingDirectory = exeDirectory };
        foreach (var argument in new[] { "--wait", Environment.ProcessId.ToString(), "--from", from, "--to", exeDirectory, "--restart", Path.Combine(exeDirectory, LauncherFileName) })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        _log.Info($"Started launcher updater {updater} from={from}");
    }
}
