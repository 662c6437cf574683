/*
 * Estimates and checks the free space an install or repair needs on the drive holding the client
 * root. Each non-zero estimate adds the fixed 512 MiB margin, and EnsureEnough compares it with
 * DriveInfo free space, throwing InsufficientDiskSpaceException when short.
 */
using QuaroFen.Core.Manifest;

namespace QuaroFen.Core.Update;

/// <summary>
/// Free-space guard for base archive + extraction headroom.
/// </summary>
public static class DiskSpace
{
    public const long SafetyMarginBytes = 512L * 1024 * 1024;

    /// <summary>
    /// A 2 GiB archive that unpacks to 5 GiB needs 2 + 5 + 0.5 = 7.5 GiB; a non-positive
    /// uncompressed size adds nothing.
    /// </summary>
    public static long RequiredBytes(BaseClientPackage pkg)
    {
        var extracted = pkg.UncompressedBytes > 0 ? pkg.UncompressedBytes : 0;
        return pkg.SizeBytes + extracted + SafetyMarginBytes;
    }

    /// <summary>
    /// Bytes still missing from the cached archive (resume-aware).
    /// </summary>
    public static long RemainingArchiveBytes(string clientRoot, BaseClientPackage pkg)
    {
        // Measures the file at the cache path: with a 1,000-byte package and 400 bytes there the
        // result is 600, and a file at or past the size gives 0.
        var path = ArchiveCachePath(clientRoot, pkg);
        if (!File.Exists(path))
        {
            return Math.Max(0, pkg.SizeBytes);
        }

        var partial = new FileInfo(path).Length;
        if (pkg.SizeBytes > 0 && partial >= pkg.SizeBytes)
        {
            return 0;
        }

        return Math.Max(0, pkg.SizeBytes - partial);
    }

    /// <summary>
    /// Size estimate for a targeted repair (missing base files and/or broken patch overlay).
    /// Small file-only fixes do not require a full client package worth of space.
    /// </summary>
    public static long RequiredForRepair(
        string clientRoot,
        BaseClientPackage? pkg,
        IReadOnlyList<FileCheckResult> baseBroken,
        IReadOnlyList<FileCheckResult> patchBroken)
    {
        long total = 0;

        // Base files count only when a package of known size exists: the rest of the archive plus
        // the sizes of files missing entirely; present but damaged base files add nothing.
        if (baseBroken.Count > 0 && pkg is not null && pkg.SizeBytes > 0)
        {
            total += RemainingArchiveBytes(clientRoot, pkg);
            foreach (var bad in baseBroken)
            {
                if (!bad.Exists)
                {
                    total += Math.Max(0, bad.Entry.Size);
                }
            }
        }

        // Every broken patch file adds its full declared size, whether it exists or not.
        foreach (var bad in patchBroken)
        {
            total += Math.Max(0, bad.Entry.Size);
        }

        // Nothing to fetch means no margin either, and EnsureEnough treats 0 as nothing to check.
        if (total <= 0)
        {
            return 0;
        }

        return total + SafetyMarginBytes;
    }

    /// <summary>
    /// Returns 0 when the path has no root or the drive can't be queried, so EnsureEnough then
    /// fails any positive requirement.
    /// </summary>
    public static long AvailableBytes(string anyPathOnDrive)
    {
        var full = Path.GetFullPath(string.IsNullOrWhiteSpace(anyPathOnDrive) ? "." : anyPathOnDrive);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrWhiteSpace(root))
        {
            return 0;
        }

        try
        {
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return 0;
        }
    }

    public static void EnsureEnough(string clientRoot, BaseClientPackage pkg)
    {
        EnsureEnough(clientRoot, RequiredBytes(pkg));
    }

    public static void EnsureEnough(string clientRoot, long requiredBytes)
    {
        if (requiredBytes <= 0)
        {
            return;
        }

        var available = AvailableBytes(clientRoot);
        if (available < requiredBytes)
        {
            throw new InsufficientDiskSpaceException(requiredBytes, available);
        }
    }

    public static string ArchiveCachePath(string clientRoot, BaseClientPackage pkg)
    {
        var name = string.IsNullOrWhiteSpace(pkg.Filename) ? "SelreRex-Client.7z" : Path.GetFileName(pkg.Filename);
        return Path.Combine(clientRoot, ".selrerex", "cache", name);
    }

    /// <summary>
    /// Binary units: 1536 gives "1.5 KB", and gigabytes get two decimals.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.0} KB";
        }

        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024.0):0.0} MB";
        }

        return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.00} GB";
    }
}
