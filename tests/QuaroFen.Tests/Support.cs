/*
 * Shared helpers for the tests: an HTTP server on loopback that records each request, a temporary
 * folder that deletes itself, and TestData for hashes, manifest entries and running 7z.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using QuaroFen.Core.Logging;
using QuaroFen.Core.Manifest;

namespace QuaroFen.Tests;

/// <summary>
/// HttpListener on 127.0.0.1: serves Files (GET, HEAD, Range) and hands every other request to
/// Api when one is set; anything else is 404.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer()
    {
        // Binding to port 0 lets the system pick a free port, which is then released and reused
        // for the HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The accept loop runs unobserved, and each request is handled on its own task, so a slow
        // Api handler does not block new requests.
        _ = LoopAsync();
    }

    public string BaseUrl { get; }

    public ConcurrentDictionary<string, byte[]> Files { get; } = new();

    public ConcurrentQueue<string> Requests { get; } = new();

    public Func<string, string, (int Status, string Body)>? Api { get; set; }

    public void Put(string path, string text) => Files[path] = Encoding.UTF8.GetBytes(text);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath.TrimStart('/');
        var body = new StreamReader(request.InputStream).ReadToEnd();
        // The body is read before logging, so each line reads "METHOD path body". Trim makes
        // requests without a body read as, for example, "HEAD f.bin".
        Requests.Enqueue($"{request.HttpMethod} {path} {body}".Trim());
        try
        {
            // The path is unescaped before lookup, so a request for my%20file matches a file
            // stored as "my file".
            if (Files.TryGetValue(Uri.UnescapeDataString(path), out var bytes))
            {
                var from = 0;
                var range = request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    // Only the "bytes=N-" form is handled. For example, "bytes=5-" on a 10-byte
                    // file gives 206, Content-Range "bytes 5-9/10", and 5 bytes sent.
                    from = int.Parse(range[6..].TrimEnd('-'));
                    response.StatusCode = 206;
                    response.Headers["Content-Range"] = $"bytes {from}-{bytes.Length - 1}/{bytes.Length}";
                }

                response.ContentLength64 = bytes.Length - from;
                // HEAD gets the length header but no body.
                if (request.HttpMethod != "HEAD")
                    response.OutputStream.Write(bytes, from, bytes.Length - from);
            }
            else if (Api != null)
            {
                var (status, text) = Api(path, body);
                response.StatusCode = status;
                var data = Encoding.UTF8.GetBytes(text);
                response.ContentType = "application/json";
                response.OutputStream.Write(data);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
        finally
        {
            // The response is closed in finally, so a throwing handler still ends the request.
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance creates a new uniquely named folder under the system temp folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("quarofen-test-").FullName;

    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    /// <summary>Writes a file below the folder, creating its parent folders.</summary>
    public string Write(string relative, string text)
    {
        // Splitting on / lets tests write forward-slash paths that are then joined with the
        // platform's separator.
        var full = Combine(relative.Split('/'));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>
    /// The log writes under LauncherLogs in this folder, which is where the GameLauncher test reads
    /// launcher.log.
    /// </summary>
    public LauncherLog Log() => new(Combine("LauncherLogs"));

    public void Dispose()
    {
        // Delete errors are ignored, so a file still held open does not fail the test.
        try { Directory.Delete(Path, true); } catch { }
    }
}

public static class TestData
{
    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Size is the UTF-8 byte count, which matches what TempDir.Write stores for the same text.
    /// </summary>
    public static ManifestFileEntry Entry(string path, string text) =>
        new() { Path = path, Size = Encoding.UTF8.GetByteCount(text), Sha256 = Sha(Encoding.UTF8.GetBytes(text)) };

    /// <summary>Runs 7-Zip in a folder and fails the test when it fails.</summary>
    public static void SevenZip(string workingDirectory, params string[] arguments)
    {
        // Standard output is redirected and read to the end before WaitForExit, so a full pipe
        // cannot stall 7z.
        var start = new System.Diagnostics.ProcessStartInfo("7z") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
        foreach (var a in arguments)
            start.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(start)!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }
}
