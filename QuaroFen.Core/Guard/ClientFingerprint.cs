using System.Security.Cryptography;
using System.Text;
using QuaroFen.Core.Update;

namespace QuaroFen.Core.Guard;

public static class MachineId
{
    /// <summary>
    /// SHA-256 hex of this machine's name.
    /// </summary>
    public static string GetHash() =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
}

public static class ClientFingerprint
{
    /// <summary>
    /// SHA-256 hex over the sorted relative path, size and last-write time of every critical file
    /// under system/; only metadata is read, so it is cheap enough for each heartbeat. Empty when
    /// the folder is missing.
    /// </summary>
    public static string Compute(string clientRoot)
    {
        var system = Path.Combine(clientRoot, "system");
        if (!Directory.Exists(system))
            return "";

        var lines = new List<string>();
        foreach (var file in Directory.EnumerateFiles(system, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(clientRoot, file).Replace('\\', '/');
            if (!CriticalFilePolicy.IsCritical(relative))
                continue;
            var info = new FileInfo(file);
            lines.Add($"{relative.ToLowerInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
        }

        lines.Sort(StringComparer.Ordinal);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', lines))));
    }
}
