namespace QuaroFen.Core.Net;

public static class UrlPolicy
{
    public static void EnsureAllowed(string url, string purpose)
    {
        // Relative or unparsable URLs are rejected before any scheme check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new PatchUnavailableException("Invalid " + purpose + " URL.");
        bool loopback = uri.Host is "127.0.0.1" or "localhost" or "::1";
        // HTTPS passes for any host; plain HTTP passes only for the loopback names above; every
        // other scheme throws.
        if (uri.Scheme == Uri.UriSchemeHttps) return;
        if (uri.Scheme == Uri.UriSchemeHttp && loopback) return; // loopback dev only
        throw new PatchUnavailableException(purpose + " must use HTTPS.");
    }
}
