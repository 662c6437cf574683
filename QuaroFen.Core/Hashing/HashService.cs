using System.Security.Cryptography;

namespace QuaroFen.Core.Hashing;

/// <summary>
/// SHA-256 as lower-case hex, the text that manifests carry.
/// </summary>
public static class HashService
{
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Compares two hex strings ignoring case and surrounding white space.
    /// </summary>
    public static bool EqualsHex(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
