// Stand-in for the game's servers, for runs on this machine: it serves a folder as static files
// (manifest, patch files, base client archive, launcher version file and package, status JSON,
// the page's data files; any file type, Range requests honoured) and a small guard API under
// /api/v1/guard/. It is not the publisher's server.
// Start: dotnet run --project stubs/GameServer -- <folder> --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using Microsoft.Extensions.FileProviders;

if (args.Length == 0 || args[0].StartsWith("--") || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("GameServer <folder> --urls http://127.0.0.1:<port>");
    return 2;
}

var root = Path.GetFullPath(args[0]);
var builder = WebApplication.CreateBuilder(args[1..]);
builder.Logging.ClearProviders();
var app = builder.Build();

// Machine id -> time of its last accepted heartbeat.
var machines = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

app.Use(async (context, next) =>
{
    await next();
    var note = context.Items["note"] as string;
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} " +
                      $"range={context.Request.Headers.Range} -> {context.Response.StatusCode}{(note is null ? "" : " " + note)}");
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(root),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream"
});

app.MapPost("/api/v1/guard/heartbeat", (Heartbeat beat, HttpContext context) =>
{
    var refusal = string.IsNullOrWhiteSpace(beat.Version) ? "version is missing"
        : !IsHex64(beat.MachineId) ? "machineId must be 64 hex characters"
        : !IsHex64(beat.Fingerprint) ? "fingerprint must be 64 hex characters"
        : null;
    if (refusal is null)
        machines[beat.MachineId!] = DateTime.UtcNow;
    context.Items["note"] = $"guard version={beat.Version} machine={Short(beat.MachineId)} games={beat.GameProcesses} " +
                            $"{(refusal is null ? "allowed" : "refused: " + refusal)} known={machines.Count}";
    return Results.Json(new { allowed = refusal is null, detail = refusal ?? "guard session active", nextSeconds = 30 });
});

app.MapPost("/api/v1/guard/close", (Close close, HttpContext context) =>
{
    var known = close.MachineId is not null && machines.TryRemove(close.MachineId, out _);
    context.Items["note"] = $"guard close machine={Short(close.MachineId)} known={known} left={machines.Count}";
    return Results.Json(new { closed = known });
});

app.Run();
return 0;

static bool IsHex64(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

static string Short(string? value) => string.IsNullOrEmpty(value) ? "-" : value[..Math.Min(12, value.Length)];

internal sealed record Heartbeat(string? Version, string? MachineId, string? Fingerprint, int GameProcesses);

internal sealed record Close(string? MachineId);
