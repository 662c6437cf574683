/*
 * Builds a ClientManifest from a client folder on disk in one of two ways: it walks every file
 * under the root and drops excluded folders and user-local files, or it takes an explicit include
 * list. Each kept file is recorded with a forward-slash relative path, its length and a SHA-256.
 * Files are hashed one at a time, and the list is sorted case-insensitively so its order does not
 * depend on how the disk enumerates files. WriteAsync saves a built manifest as indented JSON.
 * CopyManagedFiles mirrors exactly the listed files into an output tree, so one of the build
 * methods has to run before either.
 */
using System.Text.Json;

namespace QuaroFen.Core.Manifest;

public static class ManifestBuilder
{
    /// <summary>
    /// Folders the launcher packager should never publish.
    /// </summary>
    public static readonly string[] DefaultExclusions =
    {
        "log", "logs", "screenshot", "screenshots", "cache", "temp", "tmp",
        "backup", "backups", ".l2teon", ".l2nyra", "launcherlogs", "replay",
        "forcefeedback"
    };

    public static async Task<ClientManifest> BuildAsync(
        string sourceRoot,
        string clientVersion,
        string launcherMinVersion,
        IEnumerable<string>? extraExclusions,
        CancellationToken cancellationToken = default)
    {
        // Normalizes each exclusion: trim whitespace, strip leading and trailing slashes,
        // lowercase, then drop empties. For example, " /Logs\\ " becomes "logs". A null
        // extraExclusions leaves only the defaults.
        var exclusions = DefaultExclusions
            .Concat(extraExclusions ?? Array.Empty<string>())
            .Select(e => e.Trim().Trim('\\', '/').ToLowerInvariant())
            .Where(e => e.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var files = new List<ManifestFileEntry>();

        // Enumeration is lazy, and each file is hashed before the next path is taken, so
        // cancellation is checked once per file.
        foreach (var path in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // With root C:\c and file C:\c\System\a.dat, this gives "System/a.dat", the form
            // ShouldSkip and the manifest both expect.
            var relative = Path.GetRelativePath(sourceRoot, path).Replace('\\', '/');
            if (ShouldSkip(relative, exclusions)) continue;

            var info = new FileInfo(path);
            files.Add(new ManifestFileEntry
            {
                Path = relative,
                Size = info.Length,
                Sha256 = await Hashing.HashService.ComputeSha256Async(path, cancellationToken)
            });
        }

        // Ordinal ignore-case ordering, so "a.dat" and "B.dat" sort alphabetically regardless of
        // case.
        files.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));

        return new ClientManifest
        {
            ClientVersion = clientVersion,
            LauncherMinVersion = launcherMinVersion,
            Files = files
        };
    }

    /// <summary>
    /// Build a manifest from an include-list (one relative path per line).
    /// Missing files are a hard error.
    /// </summary>
    public static async Task<ClientManifest> BuildFromIncludeListAsync(
        string sourceRoot,
        string includeListPath,
        string clientVersion,
        string launcherMinVersion,
        CancellationToken cancellationToken = default)
    {
        var files = new List<ManifestFileEntry>();
        var allLines = await File.ReadAllLinesAsync(includeListPath, cancellationToken);
        foreach (var raw in allLines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Strips whitespace, then surrounding quotes, so a line "system/a.dat" in quotes is
            // accepted. Lines that are blank or start with '#' are skipped. Duplicate lines are
            // not merged and produce repeated entries.
            var line = raw.Trim().Trim('"');
            if (line.Length == 0 || line.StartsWith('#')) continue;

            var full = Path.Combine(sourceRoot, line.Replace('/', Path.DirectorySeparatorChar));
            // A single missing file aborts the whole build; no partial manifest is returned.
            if (!File.Exists(full))
                throw new FileNotFoundException("Include-list file missing from client root: " + line);

            var info = new FileInfo(full);
            files.Add(new ManifestFileEntry
            {
                Path = line.Replace('\\', '/'),
                Size = info.Length,
                Sha256 = await Hashing.HashService.ComputeSha256Async(full, cancellationToken)
            });
        }

        files.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));

        return new ClientManifest
        {
            ClientVersion = clientVersion,
            LauncherMinVersion = launcherMinVersion,
            Files = files
        };
    }

    public static async Task WriteAsync(string manifestPath, ClientManifest manifest)
    {
        // GetFullPath lets a bare file name resolve against the current directory, so
        // GetDirectoryName has a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(manifestPath))!);
        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(manifestPath, json);
    }

    /// <summary>
    /// Copies only the files listed in the manifest, mapping each forward-slash path onto the OS
    /// separator under both roots, and overwrites files already present at the destination.
    /// </summary>
    public static void CopyManagedFiles(string sourceRoot, string filesOutRoot, ClientManifest manifest)
    {
        foreach (var entry in manifest.Files)
        {
            var src = Path.Combine(sourceRoot, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            var dst = Path.Combine(filesOutRoot, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, overwrite: true);
        }
    }

    /// <summary>
    /// Returns true when any path segment matches an exclusion, ignoring case. For example,
    /// "System/Logs/x.dat" is skipped because "Logs" matches "logs". The file name itself is a
    /// segment, so a file named exactly "cache" is skipped too.
    /// </summary>
    private static bool ShouldSkip(string relative, HashSet<string> exclusions)
    {
        // Skip by path segment.
        var segments = relative.Split('/', '\\');
        if (segments.Any(p => exclusions.Contains(p))) return true;

        // Skip well-known user-local and transient files anywhere.
        var fileName = Path.GetFileName(relative);
        // These names are skipped at any depth, not only at the root.
        if (string.Equals(fileName, "option.ini", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "user.ini", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "windowsinfo.ini", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "running.ini", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "chatfilter.ini", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "s_info.ini", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "errorcode.txt", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "l2compiledshader.bin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "l2precompiledshader.bin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "l2nyralauncher.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "quarofen.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "cyromex.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(fileName, "launcher-config.json", StringComparison.OrdinalIgnoreCase)) return true;

        // Extension checks run last, so "x.LOG" anywhere is dropped.
        return fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".download", StringComparison.OrdinalIgnoreCase);
    }
}
