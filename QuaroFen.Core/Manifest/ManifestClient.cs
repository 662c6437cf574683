using System.Text.Json;
using QuaroFen.Core.Configuration;
using QuaroFen.Core.Logging;
using QuaroFen.Core.Net;

namespace QuaroFen.Core.Manifest;

/// <summary>
/// Fetches the remote manifest and works out where each patch file is downloaded from.
/// </summary>
public sealed class ManifestClient
{
    private readonly HttpClient _http;
    private readonly LauncherLog _log;

    public ManifestClient(HttpClient http, LauncherLog log)
    {
        _http = http;
        _log = log;
    }

    public async Task<ClientManifest> DownloadAsync(string url, CancellationToken cancellationToken = default)
    {
        UrlPolicy.EnsureAllowed(url, "Manifest");
        using var response = await _http.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new PatchUnavailableException($"Manifest download failed (HTTP {(int)response.StatusCode}).");

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var manifest = JsonSerializer.Deserialize<ClientManifest>(json)
                       ?? throw new JsonException("Manifest is empty.");
        _log.Info($"Manifest downloaded version={manifest.ClientVersion} files={manifest.Files.Count}");
        return manifest;
    }

    /// <summary>
    /// The entry's own URL when it has one, else the patch base URL joined with the entry's path,
    /// each segment escaped.
    /// </summary>
    public static string ResolveFileUrl(LauncherConfig config, ManifestFileEntry entry)
    {
        var url = entry.Url;
        if (string.IsNullOrWhiteSpace(url))
        {
            var baseUrl = config.PatchBaseUrl.EndsWith('/') ? config.PatchBaseUrl : config.PatchBaseUrl + "/";
            var segments = entry.Path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            url = baseUrl + string.Join('/', segments.Select(Uri.EscapeDataString));
        }

        UrlPolicy.EnsureAllowed(url, "Patch file");
        return url;
    }
}
