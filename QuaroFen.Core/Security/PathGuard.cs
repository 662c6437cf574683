namespace QuaroFen.Core.Security;

/// <summary>
/// Path safety helpers for any file operations driven by the remote manifest.
/// Rejects drive letters, UNC prefixes, ".." traversal and paths that resolve
/// outside ClientRoot. Reparse points / symlinks are rejected at write time.
/// </summary>
public static class PathGuard
{
    /// <summary>
    /// Validate a manifest-provided relative path and resolve it to an absolute
    /// path that is guaranteed to live under <paramref name="clientRoot"/>.
    /// Throws <see cref="System.InvalidOperationException"/> on any unsafe input.
    /// </summary>
    public static string ResolveInsideRoot(string clientRoot, string relativePath)
    {
        // Null, empty and whitespace-only paths are refused.
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new System.InvalidOperationException("Empty path in manifest.");

        var trimmed = relativePath.Trim();
        if (trimmed.Contains('\0')) throw new System.InvalidOperationException("Invalid path in manifest.");
        // Any colon is refused, which also rules out drive letters and alternate data stream
        // names.
        if (trimmed.StartsWith(@"\\", System.StringComparison.Ordinal) || trimmed.StartsWith("//", System.StringComparison.Ordinal) || trimmed.Contains(':', System.StringComparison.Ordinal))
            throw new System.InvalidOperationException("Absolute, UNC, or drive paths are not allowed: " + relativePath);

        // Normalize separators and reject any ".." segment.
        var normalized = trimmed.Replace('/', System.IO.Path.DirectorySeparatorChar);
        // Splitting on both separators catches backslash-separated ".." too.
        foreach (var segment in normalized.Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar))
        {
            if (segment is "" or ".") continue;
            // Segments ending in a space or dot are refused because Windows trims those, so they
            // could name a different file.
            if (segment == ".." || segment.EndsWith(' ') || segment.EndsWith('.'))
                throw new System.InvalidOperationException("Path traversal blocked: " + relativePath);
        }

        // Normalise the root and reject UNC/device roots.
        var rootFull = System.IO.Path.GetFullPath(clientRoot);
        // The trailing separator stops a sibling such as C:\GameX from matching a root of C:\Game.
        if (!rootFull.EndsWith(System.IO.Path.DirectorySeparatorChar)) rootFull += System.IO.Path.DirectorySeparatorChar;
        if (IsUncOrDevice(rootFull))
            throw new System.InvalidOperationException("Client root cannot be a UNC or device path.");
        // GetFullPath collapses any remaining "." segments before the prefix check.
        var combined = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootFull, normalized));

        // Case-insensitive on Windows.
        if (!combined.StartsWith(rootFull, System.StringComparison.OrdinalIgnoreCase))
            throw new System.InvalidOperationException("Path escaped ClientRoot: " + relativePath);

        return combined;
    }

    /// <summary>
    /// Throws if the path (or any existing ancestor up to and including itself)
    /// is a reparse point. Use before writing/overwriting to defend against an
    /// attacker planting a symlink/junction inside ClientRoot.
    /// </summary>
    public static void EnsureNotReparse(string path)
    {
        // Walks from the path up to its drive root, checking each part that exists.
        var p = System.IO.Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(p))
        {
            if (System.IO.Path.Exists(p))
            {
                var attr = System.IO.File.GetAttributes(p);
                if ((attr & System.IO.FileAttributes.ReparsePoint) != 0)
                    throw new System.InvalidOperationException("Refusing to write through a reparse point / symlink.");
            }
            var parent = System.IO.Path.GetDirectoryName(p);
            // GetDirectoryName returns null at a root, which ends the loop through the
            // empty-string case.
            if (parent == p) break;
            p = parent ?? "";
        }
    }

    private static bool IsUncOrDevice(string path)
        => path.StartsWith(@"\\", System.StringComparison.Ordinal)
           || path.StartsWith("//", System.StringComparison.Ordinal);
}
