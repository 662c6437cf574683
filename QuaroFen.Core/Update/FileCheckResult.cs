using QuaroFen.Core.Manifest;

namespace QuaroFen.Core.Update;

/// <summary>
/// What a check found for one manifest entry; Reason is "missing", "size", "hash", "ok" or
/// "runtime-mutable".
/// </summary>
public sealed class FileCheckResult
{
    public ManifestFileEntry Entry { get; set; } = new();

    public bool Exists { get; set; }

    public bool SizeMatches { get; set; }

    public bool HashMatches { get; set; }

    public long ActualSize { get; set; }

    public string ActualSha256 { get; set; } = "";

    public string Reason { get; set; } = "";

    public bool NeedsRepair => !Exists || !SizeMatches || !HashMatches;
}
