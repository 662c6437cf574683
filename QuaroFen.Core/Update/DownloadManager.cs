/*
 * Downloads one file over HTTP into a ".download" temp file beside the target, resuming it with a
 * Range request when possible, and moves it into place only after its size and SHA-256 match.
 * DownloadAndInstallAsync runs DownloadOnceAsync up to five times with growing delays, retrying
 * network, I/O and server-status failures but not hash or size failures or cancellation. Each
 * attempt reuses what the temp file already holds, so a retry continues where the last one
 * stopped. Failures are turned into PatchUnavailableException or HashMismatchException with
 * user-facing text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using QuaroFen.Core.Hashing;
using QuaroFen.Core.Logging;
using QuaroFen.Core.Security;

namespace QuaroFen.Core.Update;

public sealed class DownloadManager
{
    private readonly HttpClient _http;
    private readonly LauncherLog _log;

    public DownloadManager(HttpClient http, LauncherLog log)
    {
        _http = http;
        _log = log;
    }

    public async Task DownloadAndInstallAsync(
        string url,
        string destinationPath,
        string expectedSha256,
        long expectedSize,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        const int maxAttempts = 5;
        Exception? last = null;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await DownloadOnceAsync(url, destinationPath, expectedSha256, expectedSize, progress, cancellationToken);
                return;
            }
            catch (HashMismatchException)
            {
                // Bad content is not retried; the temp file is removed so the next call starts
                // from zero instead of resuming corrupt data.
                var tempPath = destinationPath + ".download";
                TryDelete(tempPath);
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (
                ex is HttpRequestException
                    or IOException
                    or SocketException
                    or System.Net.WebSockets.WebSocketException
                    or NotSupportedException
                    or PatchUnavailableException
                    && attempt < maxAttempts)
            {
                // Reached only for the listed types before the fifth attempt, because the attempt
                // test applies to the whole type check; on the last attempt the failure propagates
                // unchanged.
                last = ex;
                _log.Error($"Download attempt {attempt}/{maxAttempts} failed; resuming if possible.", ex);
                // The delay doubles from 2 s: attempts 1 to 4 wait 2, 4, 8 and 16 seconds, and the
                // 30 s cap bounds the formula.
                var delayMs = (int)Math.Min(30_000, 2_000 * Math.Pow(2, attempt - 1));
                await Task.Delay(delayMs, cancellationToken);
            }
        }

        throw last ?? new InvalidOperationException("Download failed.");
    }

    private async Task DownloadOnceAsync(
        string url,
        string destinationPath,
        string expectedSha256,
        long expectedSize,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var tempPath = destinationPath + ".download";
        PathGuard.EnsureNotReparse(tempPath);
        PathGuard.EnsureNotReparse(destinationPath + ".bak");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);

        var existing = 0L;
        if (File.Exists(tempPath))
        {
            existing = new FileInfo(tempPath).Length;
        }

        // A partial temp file is resumed only after a HEAD request: if the server reports another
        // length, or the HEAD fails, the temp file is dropped and the download restarts at 0. With
        // expectedSize 0 nothing is resumed.
        if (existing > 0 && existing < expectedSize)
        {
            using var headReq = new HttpRequestMessage(HttpMethod.Head, url);
            using var headResp = await _http.SendAsync(headReq, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (headResp.Content.Headers.ContentLength is { } remote && remote != expectedSize)
            {
                _log.Warn("Remote size changed; restarting download");
                existing = 0;
                TryDelete(tempPath);
            }
            else if (!headResp.IsSuccessStatusCode)
            {
                existing = 0;
                TryDelete(tempPath);
            }
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0 && existing < expectedSize)
        {
            // Open-ended range from the first missing byte, e.g. bytes=400- for a 400-byte temp
            // file.
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        HttpResponseMessage response;
        try
        {
            // A TaskCanceledException without a cancel request is the HttpClient timeout and
            // becomes a retryable PatchUnavailableException; a caller's cancel passes through as
            // cancellation.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new PatchUnavailableException("Patch download timed out.", ex);
        }
        catch (HttpRequestException ex)
        {
            throw new PatchUnavailableException(MapHttp(ex), ex);
        }

        using (response)
        {
            // 404 and any 5xx become PatchUnavailableException, which the retry loop retries.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new PatchUnavailableException("Patch file was not found (HTTP 404).");
            }

            if ((int)response.StatusCode >= 500)
            {
                throw new PatchUnavailableException($"Patch server error (HTTP {(int)response.StatusCode}).");
            }

            // Any status other than 206 means the range was ignored; the temp file is cleared
            // before the status check, so even a failing reply such as 416 makes the next attempt
            // start from 0.
            var resumed = response.StatusCode == HttpStatusCode.PartialContent;
            if (!resumed && existing > 0)
            {
                _log.Warn("HTTP Range not honored; restarting file download from offset 0");
                existing = 0;
                TryDelete(tempPath);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new PatchUnavailableException($"Patch download failed (HTTP {(int)response.StatusCode}).");
            }

            try
            {
                // Append only when the server honoured the range; otherwise Create truncates
                // leftover temp data.
                await using var output = new FileStream(
                    tempPath,
                    resumed ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 65536,
                    useAsync: true);
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                var buffer = new byte[65536];
                var downloaded = existing;
                var started = DateTime.UtcNow;

                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    // Stops as soon as the stream goes past a known declared size instead of
                    // filling the disk.
                    if (expectedSize > 0 && read > expectedSize - downloaded)
                    {
                        throw new HashMismatchException("Download exceeded its declared size.");
                    }

                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    downloaded += read;
                    // Speed counts only this attempt's bytes: resuming at 400 and reaching 1,400
                    // after 2 s reports 500 B/s; the 1 ms floor avoids dividing by zero.
                    var elapsed = Math.Max(0.001, (DateTime.UtcNow - started).TotalSeconds);
                    progress?.Report(new DownloadProgress
                    {
                        BytesReceived = downloaded,
                        TotalBytes = expectedSize,
                        BytesPerSecond = (downloaded - existing) / elapsed,
                    });
                }
            }
            catch (IOException ex) when (IsDiskFull(ex))
            {
                // Disk-full and access errors delete the temp file, so nothing is left to resume
                // after them.
                TryDelete(tempPath);
                throw new PatchUnavailableException("Not enough disk space to finish the update.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                TryDelete(tempPath);
                throw new PatchUnavailableException("Permission denied writing a client file.", ex);
            }
        }

        // Size is checked before hashing, so a short or overlong file is rejected without reading
        // it through SHA-256; expectedSize 0 skips this check.
        var fileLength = new FileInfo(tempPath).Length;
        if (expectedSize > 0 && fileLength != expectedSize)
        {
            TryDelete(tempPath);
            throw new HashMismatchException($"Size mismatch. expected={expectedSize} actual={fileLength}");
        }

        var actual = await HashService.ComputeSha256Async(tempPath, cancellationToken);
        if (!HashService.EqualsHex(actual, expectedSha256))
        {
            TryDelete(tempPath);
            _log.Error($"Hash mismatch after download. expected={expectedSha256} actual={actual}");
            throw new HashMismatchException("Downloaded file failed SHA-256 validation and was discarded.");
        }

        ReplaceFile(tempPath, destinationPath);
        _log.Info($"Installed {Path.GetFileName(destinationPath)}");
    }

    /// <summary>
    /// With an existing target, File.Replace swaps in the new file and keeps the old one as ".bak",
    /// which is then deleted; read-only flags are cleared first. A lock-type IOException deletes
    /// the temp file and asks the user to close the game.
    /// </summary>
    private static void ReplaceFile(string tempPath, string destinationPath)
    {
        try
        {
            ClearReadOnly(destinationPath);
            ClearReadOnly(tempPath);

            if (File.Exists(destinationPath))
            {
                File.Replace(tempPath, destinationPath, destinationPath + ".bak", ignoreMetadataErrors: true);
                TryDelete(destinationPath + ".bak");
            }
            else
            {
                File.Move(tempPath, destinationPath);
            }
        }
        catch (IOException ex) when (IsLock(ex))
        {
            TryDelete(tempPath);
            throw new InvalidOperationException("Please close Lineage II before updating.", ex);
        }
    }

    /// <summary>
    /// Detects a file held by another process either by HResult or by the message text.
    /// </summary>
    private static bool IsLock(IOException ex)
    {
        return ex.HResult == unchecked((int)0x80070020) ||
               ex.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches by HResult or by any message that mentions "disk".
    /// </summary>
    private static bool IsDiskFull(IOException ex)
    {
        return ex.HResult == unchecked((int)0x80070070) ||
               ex.Message.Contains("disk", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only DNS failures get their own message; every other request error is reported as no
    /// connection.
    /// </summary>
    private static string MapHttp(HttpRequestException ex)
    {
        if (ex.HttpRequestError == HttpRequestError.NameResolutionError)
        {
            return "Could not resolve the patch server (DNS).";
        }

        return "No connection to the patch server.";
    }

    private static void ClearReadOnly(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }

            var attr = File.GetAttributes(path);
            if ((attr & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
            }
        }
        catch
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                ClearReadOnly(path);
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// TotalBytes is the expected size passed to the downloader, not the response length, and
/// BytesReceived includes bytes resumed from the temp file.
/// </summary>
public sealed class DownloadProgress
{
    public long BytesReceived { get; set; }

    public long TotalBytes { get; set; }

    public double BytesPerSecond { get; set; }
}
