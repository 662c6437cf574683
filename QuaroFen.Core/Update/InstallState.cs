/*
 * Persists install progress as indented JSON at .selrerex/install-state.json under the client
 * root, read and written whole on each call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroFen.Core.Update;

public sealed class InstallState
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "none";

    [JsonPropertyName("baseVersion")]
    public string BaseVersion { get; set; } = "";

    [JsonPropertyName("packageSha256")]
    public string PackageSha256 { get; set; } = "";

    [JsonPropertyName("error")]
    public string Error { get; set; } = "";

    /// <summary>
    /// Case-insensitive, so "Complete" also counts.
    /// </summary>
    public bool IsComplete => string.Equals(Status, "complete", StringComparison.OrdinalIgnoreCase);

    public static string PathFor(string clientRoot) => Path.Combine(clientRoot, ".selrerex", "install-state.json");

    /// <summary>
    /// A missing file yields status "none"; unreadable or invalid JSON yields "failed" instead of
    /// throwing, and a JSON null gives a default state.
    /// </summary>
    public static InstallState Load(string clientRoot)
    {
        var path = PathFor(clientRoot);
        if (!File.Exists(path))
        {
            return new InstallState();
        }

        try
        {
            return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(path)) ?? new InstallState();
        }
        catch
        {
            return new InstallState { Status = "failed", Error = "Install state could not be read." };
        }
    }

    /// <summary>
    /// Creates the .selrerex folder if needed and overwrites the file in full.
    /// </summary>
    public static void Save(string clientRoot, InstallState state)
    {
        var path = PathFor(clientRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }
}
