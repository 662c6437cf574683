/*
 * Data model for a client release manifest, read and written as JSON with fixed property names set
 * by attributes, so renaming a C# property does not change the wire format. A manifest carries the
 * client version, a minimum launcher version, an optional launcher self-update package, an
 * optional full-client archive, and a list of per-file entries. Each entry holds a forward-slash
 * relative path, a size and a SHA-256. ManifestBuilder fills only the versions and Files, so
 * Launcher and BaseClient stay null in the manifests it builds. LauncherVersionInfo stands apart
 * as its own JSON record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroFen.Core.Manifest;

public sealed class ClientManifest
{
    [JsonPropertyName("clientVersion")]
    public string ClientVersion { get; set; } = "0.1.0";

    [JsonPropertyName("launcherMinVersion")]
    public string LauncherMinVersion { get; set; } = "0.1.0";

    /// <summary>Self-update target for the launcher EXE. Optional.</summary>
    [JsonPropertyName("launcher")]
    public LauncherPackageInfo? Launcher { get; set; }

    /// <summary>Full-client package: one archive instead of thousands of files.</summary>
    [JsonPropertyName("baseClient")]
    public BaseClientPackage? BaseClient { get; set; }

    /// <summary>
    /// Defaults to an empty list, so JSON that omits "files" deserializes to zero entries instead
    /// of null.
    /// </summary>
    [JsonPropertyName("files")]
    public List<ManifestFileEntry> Files { get; set; } = new();
}

public sealed class BaseClientPackage
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";
    [JsonPropertyName("filename")]
    public string Filename { get; set; } = "L2Brisato-Client-1.0.0.7z";
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }
    /// <summary>
    /// SizeBytes and UncompressedBytes are separate keys, so one can be read without the other.
    /// </summary>
    [JsonPropertyName("uncompressedBytes")]
    public long UncompressedBytes { get; set; }
    [JsonPropertyName("fileCount")]
    public int FileCount { get; set; }
}

public sealed class LauncherPackageInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Serialized as "size", unlike BaseClientPackage, which uses "sizeBytes".
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }
}

public sealed class ManifestFileEntry
{
    /// <summary>Path relative to ClientRoot. Use forward slashes.</summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>Optional per-file download URL.</summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>
    /// ManifestBuilder fills this from HashService.ComputeSha256Async over the file's full
    /// contents.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// ManifestBuilder takes this from FileInfo.Length, so it is the byte count on disk at build
    /// time.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }
}

public sealed class LauncherVersionInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }
}
