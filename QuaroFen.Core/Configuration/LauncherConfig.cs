/*
 * Loads launcher settings from JSON beside the executable, preferring launcher-config.dev.json
 * over launcher-config.json, then lets the SELREREX_CLIENT_ROOT environment variable replace
 * ClientRoot in memory only. Load writes a defaults file when none exists, and when a file lacks a
 * Guard object it fills in ProductionGuard settings and tries to write them back, keeping the
 * file's other properties. Save and the write-back share JsonOptions, and properties keep their
 * initializer values whenever the JSON omits them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using QuaroFen.Core.Security;

namespace QuaroFen.Core.Configuration;

public sealed class LauncherConfig
{
    /// <summary>
    /// Case-insensitive names let keys such as "guard" or "manifesturl" bind; indentation applies
    /// to Save and to the Guard write-back.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static LauncherConfig LoadFromDirectory(string exeDirectory)
    {
        var overrideRoot = Environment.GetEnvironmentVariable("SELREREX_CLIENT_ROOT");
        var devPath = Path.Combine(exeDirectory, "launcher-config.dev.json");
        var path = File.Exists(devPath) ? devPath : Path.Combine(exeDirectory, "launcher-config.json");
        var cfg = Load(path);
        // Empty or whitespace-only values are ignored, so the file's ClientRoot stays.
        if (!string.IsNullOrWhiteSpace(overrideRoot))
            cfg.ClientRoot = overrideRoot;
        return cfg;
    }

    /// <summary>
    /// A missing file is written out with the defaults, the production guard settings among them,
    /// and those defaults are returned.
    /// </summary>
    public static LauncherConfig Load(string path)
    {
        if (!File.Exists(path))
        {
            var created = new LauncherConfig { Guard = ProductionGuard.Create() };
            Save(path, created);
            return created;
        }

        var json = File.ReadAllText(path);
        // A file containing just the JSON literal null deserializes to null and yields a config
        // with all defaults.
        var cfg = JsonSerializer.Deserialize<LauncherConfig>(json, JsonOptions) ?? new LauncherConfig();
        // A Guard key that is absent, null, or not an object counts as missing, so a Guard
        // deserialized as null is replaced here too.
        if (!HasGuardSection(json))
        {
            cfg.Guard = ProductionGuard.Create();
            try
            {
                // Write-back failures from I/O or permissions are swallowed; the returned config
                // still holds the production guard, and the next load tries the write again.
                var root = JsonNode.Parse(json) as JsonObject;
                if (root != null)
                {
                    root["Guard"] = JsonNode.Parse(JsonSerializer.Serialize(cfg.Guard));
                    File.WriteAllText(path, root.ToJsonString(JsonOptions));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return cfg;
    }

    /// <summary>
    /// Returns true only when the root has a case-insensitive "Guard" key whose value is an object;
    /// malformed JSON returns false.
    /// </summary>
    private static bool HasGuardSection(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Name.Equals("Guard", StringComparison.OrdinalIgnoreCase) &&
                    prop.Value.ValueKind == JsonValueKind.Object)
                    return true;
            }
        }
        catch (JsonException)
        {
        }
        return false;
    }

    public static void Save(string path, LauncherConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));
    }

    /// <summary>
    /// Replaced by ProductionGuard.Create in Load whenever the file has no Guard object.
    /// </summary>
    public GuardRelayOptions Guard { get; set; } = new();

    [JsonPropertyName("ManifestUrl")]
    public string ManifestUrl { get; set; } = "https://patch.gameserver.example/manifest.json";

    [JsonPropertyName("PatchBaseUrl")]
    public string PatchBaseUrl { get; set; } = "https://patch.gameserver.example/files/";

    /// <summary>Remote server status (JSON).</summary>
    [JsonPropertyName("StatusApiUrl")]
    public string StatusApiUrl { get; set; } = "https://api.gameserver.example/api/v1/server/status";

    /// <summary>Guard API base URL; empty means the launcher's own default.</summary>
    [JsonPropertyName("GuardApiUrl")]
    public string GuardApiUrl { get; set; } = "";

    /// <summary>
    /// Relative path joined onto ClientRoot by ReadyPolicy.
    /// </summary>
    [JsonPropertyName("GameExecutable")]
    public string GameExecutable { get; set; } = @"system\l2.exe";

    [JsonPropertyName("ClientRoot")]
    public string ClientRoot { get; set; } = @"..\Game";

    [JsonPropertyName("WebsiteUrl")]
    public string WebsiteUrl { get; set; } = "https://game.example";

    [JsonPropertyName("DiscordUrl")]
    public string DiscordUrl { get; set; } = "";

    [JsonPropertyName("RegisterUrl")]
    public string RegisterUrl { get; set; } = "https://account.game.example/register";

    [JsonPropertyName("AccountUrl")]
    public string AccountUrl { get; set; } = "https://account.game.example/";

    [JsonPropertyName("ForumUrl")]
    public string ForumUrl { get; set; } = "https://forum.game.example/";

    [JsonPropertyName("NewsUrl")]
    public string NewsUrl { get; set; } = "";

    [JsonPropertyName("MaxConcurrentDownloads")]
    public int MaxConcurrentDownloads { get; set; } = 3;

    [JsonPropertyName("ServerStatusTimeoutMs")]
    public int ServerStatusTimeoutMs { get; set; } = 5000;

    [JsonPropertyName("LauncherVersion")]
    public string LauncherVersion { get; set; } = "1.0.6";

    [JsonPropertyName("LauncherVersionUrl")]
    public string LauncherVersionUrl { get; set; } = "https://download.gameserver.example/launcher/launcher-version.json";
}
