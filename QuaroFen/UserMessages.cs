/*
 * Maps an exception to a short code for the page plus a sentence for the user. Cases are checked
 * top to bottom, so order decides overlaps: launcher-specific exceptions first, then HTTP,
 * cancellation, access and I/O cases. Anything unmatched becomes a generic download failure. For
 * returns only the sentence.
 */
using System.Net.Http;
using System.Text.Json;
using QuaroFen.Core;
using QuaroFen.Core.Update;

namespace QuaroFen;

public static class UserMessages
{
    public const string PatchUnavailable = "Patch server unavailable. Please try again later.";

    public static (string Code, string Message) Classify(Exception ex)
    {
        switch (ex)
        {
            case InsufficientDiskSpaceException space:
                return ("DISK_FULL",
                    $"Not enough disk space. Required: {DiskSpace.FormatBytes(space.RequiredBytes)}. Available: {DiskSpace.FormatBytes(space.AvailableBytes)}.");
            case ArchiveExtractException:
                return ("EXTRACT_FAILED", "The game files could not be extracted. Nothing was marked as ready. You can try again.");
            case HashMismatchException:
                return ("HASH_MISMATCH", "File verification failed. The download did not match the official file.");
            case PatchUnavailableException unavailable:
            {
                // The inner exception is examined when present, so a wrapped name-resolution
                // failure reads as no connection rather than a server problem.
                var http = unavailable.InnerException ?? unavailable;
                if (http is HttpRequestException h && h.HttpRequestError == HttpRequestError.NameResolutionError)
                    return ("NO_INTERNET", "No internet connection.");
                return ("PATCH_UNAVAILABLE", PatchUnavailable);
            }
            case HttpRequestException httpError:
                if (httpError.HttpRequestError == HttpRequestError.NameResolutionError)
                    return ("NO_INTERNET", "No internet connection.");
                return ("PATCH_UNAVAILABLE", PatchUnavailable);
            // TaskCanceledException derives from OperationCanceledException, so the second pattern
            // alone would already match both.
            case TaskCanceledException or OperationCanceledException:
                return ("DOWNLOAD_FAILED", "The request timed out.");
            case UnauthorizedAccessException:
                return ("PERMISSION_DENIED", "Permission denied writing a client file.");
            // Matched by HResult or by message text, so any IOException whose message mentions
            // "disk" is reported as a full disk.
            case IOException io when io.HResult == unchecked((int)0x80070070) || io.Message.Contains("disk", StringComparison.OrdinalIgnoreCase):
                return ("DISK_FULL", "Not enough disk space to finish the update.");
            case IOException io when io.HResult == unchecked((int)0x80070020) || io.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase):
                return ("FILE_LOCKED", "A game file is in use. Close Lineage II and try again.");
            // FileNotFoundException derives from IOException. One whose HResult or message matches
            // either filtered case above is classified there and never reaches this case.
            case FileNotFoundException:
                return ("CLIENT_NOT_FOUND", "The game executable was not found (system\\l2.exe). Use Check Files.");
            case JsonException:
                return ("MANIFEST_INVALID", "Update information is invalid.");
        }

        // Fallback for every exception not matched above.
        return ("DOWNLOAD_FAILED", "Unable to retrieve update information.");
    }

    public static string For(Exception ex) => Classify(ex).Message;
}
