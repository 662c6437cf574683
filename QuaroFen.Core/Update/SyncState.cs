using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroFen.Core.Update;

/// <summary>
/// The remote manifest that was last applied in full, kept beside install-state.json.
/// </summary>
public sealed class SyncState
{
    [JsonPropertyName("lastAppliedClientVersion")]
    public string LastAppliedClientVersion { get; set; } = "";

    [JsonPropertyName("lastAppliedFingerprint")]
    public string LastAppliedFingerprint { get; set; } = "";

    [JsonPropertyName("lastSuccessUtc")]
    public string LastSuccessUtc { get; set; } = "";

    public static string PathFor(string clientRoot) => Path.Combine(clientRoot, ".selrerex", "sync-state.json");

    /// <summary>
    /// A missing or unreadable file loads as empty, which only costs a full check.
    /// </summary>
    public static SyncState Load(string clientRoot)
    {
        try
        {
            var path = PathFor(clientRoot);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SyncState>(File.ReadAllText(path)) ?? new SyncState()
                : new SyncState();
        }
        catch
        {
            return new SyncState();
        }
    }

    public static void Save(string clientRoot, SyncState state)
    {
        var path = PathFor(clientRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public static class ManifestFingerprint
{
    /// <summary>
    /// SHA-256 hex of the manifest as serialized, so any change to a version or a file entry
    /// gives another value.
    /// </summary>
    public static string ForRemote(Manifest.ClientManifest manifest) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(manifest)));
}

public static class StartupFastPath
{
    public static bool CanSkipFullScan(bool installComplete, bool incompleteInstall, bool exeExists, string fingerprint, string lastAppliedFingerprint) =>
        installComplete
        && !incompleteInstall
        && exeExists
        && !string.IsNullOrWhiteSpace(fingerprint)
        && string.Equals(fingerprint, lastAppliedFingerprint, StringComparison.OrdinalIgnoreCase);
}
