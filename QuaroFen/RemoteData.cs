/*
 * Serves the page's data requests through one shared HttpClient and returns each outcome as a
 * RemoteDataReply. The base and boss-status URLs are resolved once, at type initialization, from
 * environment variables or defaults. The host rule used to accept those overrides is applied again
 * to the final URL after redirects. FetchAsync checks the kind, sends the request, validates
 * status, host and size, buffers the body in chunks and parses it with a nesting limit. At each
 * failure point it stops with an Error string.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace QuaroFen;

/// <summary>
/// One whitelisted JSON fetch, proxied through the host for the WebView.
/// Never throws: 6s timeout, size cap, only the four known kinds, only
/// *.l2nyra.com over https (plus loopback http via env override). A response
/// that ends up on any other host is refused.
/// </summary>
public static class RemoteData
{
    /// <summary>
    /// Static JSON files are requested as this base plus "&lt;kind&gt;.json".
    /// </summary>
    public const string DefaultBaseUrl = "https://patch.l2nyra.com/launcher/";
    // Boss status comes from a dedicated API endpoint.
    public const string DefaultBossStatusUrl = "https://api.l2nyra.com/api/v1/bosses/status";
    /// <summary>
    /// Exact, case-sensitive names; every kind except bossStatus maps to a file under the base URL.
    /// </summary>
    private static readonly string[] Kinds = ["bosses", "news", "status", "bossStatus"];
    /// <summary>
    /// 128 KiB. It is enforced both from the Content-Length header and while streaming, because the
    /// header may be absent.
    /// </summary>
    private const int MaxBytes = 131072;

    /// <summary>
    /// One client for the process lifetime. The pooled connection lifetime set below recycles
    /// connections every 10 minutes, so DNS changes are picked up.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static readonly string BaseUrl = ResolveBaseUrl();
    private static readonly string BossStatusUrl = ResolveBossStatusUrl();

    private static HttpClient CreateClient()
    {
        // Up to three redirects are followed automatically, so FetchAsync checks the final request
        // URI rather than the one it sent.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        };
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("L2BrisatoLauncher/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    private static string ResolveBaseUrl()
    {
        var fromEnv = Environment.GetEnvironmentVariable("L2BRISATO_REMOTE_DATA_BASE");
        if (!string.IsNullOrWhiteSpace(fromEnv) && Uri.TryCreate(fromEnv.Trim(), UriKind.Absolute, out var u)
            && (IsBrisatoHttps(u) || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)))
        {
            var b = u.AbsoluteUri;
            return b.EndsWith('/') ? b : b + "/";
        }

        return DefaultBaseUrl;
    }

    /// <summary>
    /// Same acceptance rule as ResolveBaseUrl, but the URL is used as given, with no slash added
    /// and no query appended later.
    /// </summary>
    private static string ResolveBossStatusUrl()
    {
        var fromEnv = Environment.GetEnvironmentVariable("L2BRISATO_BOSS_STATUS_URL");
        if (!string.IsNullOrWhiteSpace(fromEnv) && Uri.TryCreate(fromEnv.Trim(), UriKind.Absolute, out var u)
            && (IsBrisatoHttps(u) || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)))
        {
            return u.AbsoluteUri;
        }

        return DefaultBossStatusUrl;
    }

    /// <summary>
    /// Matches the bare domain or any subdomain of it. A host that merely ends with the domain
    /// text, without the separating dot, is rejected.
    /// </summary>
    private static bool IsBrisatoHttps(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host.Equals("l2nyra.com", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".l2nyra.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>Fetch and validate one kind. Never throws; on failure Ok is false and the WebView keeps its own data.</summary>
    public static async Task<RemoteDataReply> FetchAsync(string kind, string requestId)
    {
        // Ids longer than 64 characters are cut to 64 before being echoed back.
        var reply = new RemoteDataReply { Kind = kind, RequestId = requestId.Length > 64 ? requestId[..64] : requestId };
        // Unknown kinds fail before any network call.
        if (Array.IndexOf(Kinds, kind) < 0)
        {
            reply.Error = "unknown kind";
            return reply;
        }

        try
        {
            // Cache-busting query for the static JSON files.
            var target = kind == "bossStatus"
                ? BossStatusUrl
                : $"{BaseUrl}{kind}.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            using var request = new HttpRequestMessage(HttpMethod.Get, target);
            // The no-cache header asks caches along the way to revalidate. The t query changes
            // each second, so fetches in different seconds use distinct URLs.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // ResponseHeadersRead returns once headers arrive, so the status, host and size checks
            // run before the body is downloaded.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

            reply.HttpStatus = (int)response.StatusCode;
            // The request URI reflects the last redirect. A host failure is reported even when the
            // status was a success.
            var finalUri = response.RequestMessage?.RequestUri;
            if (finalUri is null || (!IsBrisatoHttps(finalUri) && !(finalUri.Scheme == Uri.UriSchemeHttp && finalUri.IsLoopback)))
            {
                reply.Error = "redirected off l2nyra.com";
                return reply;
            }

            if (!response.IsSuccessStatusCode)
            {
                reply.Error = "http " + reply.HttpStatus;
                return reply;
            }

            // A null length, as with a chunked body, passes this check; the loop below covers that
            // case.
            if (response.Content.Headers.ContentLength is > MaxBytes)
            {
                reply.Error = "too large";
                return reply;
            }

            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16384];
            int n;
            while ((n = await stream.ReadAsync(chunk).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, n);
                // The limit is checked after each chunk, so at most one 16 KiB chunk beyond it is
                // buffered before giving up.
                if (buffer.Length > MaxBytes)
                {
                    reply.Error = "too large";
                    return reply;
                }
            }

            buffer.Position = 0;
            // Nesting deeper than 16 levels throws a JsonException, which the catch reports by its
            // type name.
            using var doc = await JsonDocument.ParseAsync(buffer, new JsonDocumentOptions { MaxDepth = 16 }).ConfigureAwait(false);
            // Clone copies the root out of the document, which is disposed at the end of the try
            // block, so Data stays usable for serialization.
            reply.Data = doc.RootElement.Clone();
            reply.Ok = true;
        }
        catch (Exception ex)
        {
            // HttpClient timeouts surface as TaskCanceledException and become "timeout". Other
            // failures report only the exception type name, e.g. HttpRequestException.
            reply.Error = ex is TaskCanceledException ? "timeout" : ex.GetType().Name;
        }

        return reply;
    }
}

/// <summary>postMessage reply. Null Data means the WebView uses its own local copy.</summary>
public sealed class RemoteDataReply
{
    /// <summary>
    /// Tag the page uses to route this message; camel-case naming sends it as "type" alongside
    /// kind, requestId, ok, error, httpStatus and data.
    /// </summary>
    public string Type { get; set; } = "REMOTE_DATA";
    public string Kind { get; set; } = "";
    public string RequestId { get; set; } = "";
    /// <summary>
    /// Set to true only after the body has parsed; every early return leaves it false with Error
    /// filled in.
    /// </summary>
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public int HttpStatus { get; set; }
    public JsonElement? Data { get; set; }
}
