/*
 * Exception types that let update callers tell apart server or network trouble, archive problems,
 * content failing a size or hash check, low disk space and an outdated launcher, plus
 * version-string comparison. The disk-space and launcher exceptions also carry their numbers or
 * version for display. VersionUtil pads and trims version strings to three parts before comparing
 * them as System.Version values.
 */
namespace QuaroFen.Core;

/// <summary>
/// Thrown when the patch server is unreachable or returns an unexpected HTTP status.
/// </summary>
public sealed class PatchUnavailableException : Exception
{
    public PatchUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Thrown when 7-Zip cannot list or extract an archive, or the archive holds an entry that would
/// land outside the client root.
/// </summary>
public sealed class ArchiveExtractException : Exception
{
    public ArchiveExtractException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Raised for downloaded content whose size or SHA-256 does not match; the download retry loop
/// rethrows it at once instead of retrying.
/// </summary>
public sealed class HashMismatchException : Exception
{
    public HashMismatchException(string message)
        : base(message)
    {
    }
}

public sealed class InsufficientDiskSpaceException : Exception
{
    public long RequiredBytes { get; }

    public long AvailableBytes { get; }

    public InsufficientDiskSpaceException(long requiredBytes, long availableBytes)
        : base($"Not enough disk space. Required: {Update.DiskSpace.FormatBytes(requiredBytes)}. Available: {Update.DiskSpace.FormatBytes(availableBytes)}.")
    {
        RequiredBytes = requiredBytes;
        AvailableBytes = availableBytes;
    }
}

public sealed class LauncherUpdateRequiredException : Exception
{
    public string RequiredVersion { get; }

    public LauncherUpdateRequiredException(string required)
        : base($"Launcher update required. Minimum version is {required}.")
    {
        RequiredVersion = required;
    }
}

public static class VersionUtil
{
    public static int Compare(string left, string right)
    {
        var l = Parse(left);
        var r = Parse(right);
        return l.CompareTo(r);
    }

    public static bool IsNewer(string candidate, string current) => Compare(candidate, current) > 0;

    public static bool IsAtLeast(string current, string minimum) => Compare(current, minimum) >= 0;

    /// <summary>
    /// Unparsable input compares as 0.0.0, so "abc" equals "0.0" and is never newer than "0.0.1".
    /// </summary>
    private static Version Parse(string value)
    {
        value = Normalize(value);
        return Version.TryParse(value, out var v) ? v : new Version(0, 0, 0);
    }

    private static string Normalize(string value)
    {
        var parts = value.Split('.');
        while (parts.Length < 3)
        {
            value += ".0";
            parts = value.Split('.');
        }

        return string.Join('.', parts.Take(3));
    }
}
