using System.Net.Http.Json;
using System.Text.Json.Serialization;
using QuaroFen.Core.Logging;
using QuaroFen.Core.Net;

namespace QuaroFen.Core.Guard;

public enum GuardState
{
    Disabled,
    Connecting,
    Active,
    Blocked,
    Offline
}

public sealed record GuardStatus(GuardState State, string Detail);

/// <summary>
/// Heartbeats to the guard API: POST heartbeat with the launcher version, machine id, client
/// fingerprint and game process count; the answer says whether play is allowed and when to ask
/// again.
/// </summary>
public sealed class GuardClient
{
    private static readonly TimeSpan Fallback = TimeSpan.FromSeconds(30);
    private readonly HttpClient _http;
    private readonly Uri _baseUrl;
    private readonly string _version;
    private readonly Func<string> _machineId;
    private readonly Func<string> _fingerprint;
    private readonly Func<int> _gameProcesses;
    private readonly LauncherLog _log;
    private readonly Action<GuardStatus> _onStatus;

    public GuardClient(HttpClient http, string baseUrl, string version, Func<string> machineId, Func<string> fingerprint,
        Func<int> gameProcesses, LauncherLog log, Action<GuardStatus> onStatus)
    {
        _http = http;
        _baseUrl = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
        _version = version;
        _machineId = machineId;
        _fingerprint = fingerprint;
        _gameProcesses = gameProcesses;
        _log = log;
        _onStatus = onStatus;
    }

    public GuardStatus Status { get; private set; } = new(GuardState.Connecting, "connecting");

    /// <summary>
    /// Sends a heartbeat at once and then as often as the server asks (5 s to 5 min), until
    /// cancelled. A failed heartbeat reports offline and the loop goes on.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var wait = Fallback;
            try
            {
                var request = new HeartbeatRequest(_version, _machineId(), _fingerprint(), _gameProcesses());
                using var response = await _http.PostAsJsonAsync(new Uri(_baseUrl, "heartbeat"), request, cancellationToken);
                response.EnsureSuccessStatusCode();
                var answer = await response.Content.ReadFromJsonAsync<HeartbeatResponse>(cancellationToken)
                             ?? throw new InvalidDataException("Empty guard answer.");
                if (answer.NextSeconds > 0)
                    wait = TimeSpan.FromSeconds(Math.Clamp(answer.NextSeconds, 5, 300));
                Set(new GuardStatus(answer.Allowed ? GuardState.Active : GuardState.Blocked, answer.Detail ?? ""));
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                Set(new GuardStatus(GuardState.Offline, "Guard server unreachable: " + ex.Message));
            }

            try
            {
                await Task.Delay(wait, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Tells the server this machine is leaving; errors and time-outs are swallowed.
    /// </summary>
    public async Task CloseAsync(TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var response = await _http.PostAsJsonAsync(new Uri(_baseUrl, "close"), new CloseRequest(_machineId()), cts.Token);
        }
        catch (Exception ex)
        {
            _log.Warn($"[GUARD] close failed: {ex.Message}");
        }
    }

    /// <summary>
    /// https on game.example or a subdomain of it, or plain http on a loopback host as UrlPolicy
    /// allows.
    /// </summary>
    public static bool IsAllowedBaseUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            return false;
        if (u.Scheme == Uri.UriSchemeHttps)
            return u.Host.Equals("game.example", StringComparison.OrdinalIgnoreCase) ||
                   u.Host.EndsWith(".game.example", StringComparison.OrdinalIgnoreCase);
        try
        {
            UrlPolicy.EnsureAllowed(url, "Guard API");
            return u.Scheme == Uri.UriSchemeHttp;
        }
        catch (PatchUnavailableException)
        {
            return false;
        }
    }

    private void Set(GuardStatus status)
    {
        if (status == Status)
            return;
        Status = status;
        _log.Info($"[GUARD] {status.State} {status.Detail}");
        _onStatus(status);
    }

    private sealed record HeartbeatRequest(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("fingerprint")] string Fingerprint,
        [property: JsonPropertyName("gameProcesses")] int GameProcesses);

    private sealed record CloseRequest([property: JsonPropertyName("machineId")] string MachineId);

    private sealed class HeartbeatResponse
    {
        [JsonPropertyName("allowed")]
        public bool Allowed { get; set; }

        [JsonPropertyName("detail")]
        public string? Detail { get; set; }

        [JsonPropertyName("nextSeconds")]
        public int NextSeconds { get; set; }
    }
}
