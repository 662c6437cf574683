/*
 * Queries the configured status API over HTTP and reduces its answer to online, offline or
 * unknown, catching every exception rather than throwing.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using QuaroFen.Core.Configuration;
using QuaroFen.Core.Net;
namespace QuaroFen.Core.Status;
public sealed class ServerStatusResult
{
    public string Mode { get; init; }="unknown"; // online/offline/unknown
    public int? PlayersOnline { get; init; }
    public string Detail { get; init; }="";
}
public sealed class ServerStatusChecker
{
    public async Task<ServerStatusResult> GetAsync(LauncherConfig config, CancellationToken cancellationToken = default)
    {
        // The timeout is clamped to 500-8000 ms, so 100 becomes 500 and 20000 becomes 8000.
        // online=true keeps a missing player count as null, online=false turns it into 0; a
        // missing online field, a non-success status, null JSON, a policy rejection or any
        // exception including cancellation all yield unknown.
        try { UrlPolicy.EnsureAllowed(config.StatusApiUrl,"Status API"); using var http=new HttpClient{Timeout=TimeSpan.FromMilliseconds(Math.Clamp(config.ServerStatusTimeoutMs,500,8000))}; using var response=await http.GetAsync(config.StatusApiUrl,cancellationToken); if(!response.IsSuccessStatusCode)return new(){Mode="unknown",Detail="Status API unavailable"}; var payload=await response.Content.ReadFromJsonAsync<StatusPayload>(cancellationToken); if(payload==null)return new(){Mode="unknown",Detail="Status API unavailable"}; if(payload.Online==true)return new(){Mode="online",PlayersOnline=payload.PlayersOnline,Detail="Status API"}; if(payload.Online==false)return new(){Mode="offline",PlayersOnline=payload.PlayersOnline??0,Detail="Status API"}; return new(){Mode="unknown",Detail="Status API unavailable"}; }
        catch {return new(){Mode="unknown",Detail="Status API unavailable"};}
    }
    private sealed class StatusPayload{[JsonPropertyName("online")]public bool? Online{get;set;}[JsonPropertyName("playersOnline")]public int? PlayersOnline{get;set;}}
}
