/*
 * Checks a detached signature over metadata bytes that have already been downloaded. The signature
 * is fetched from the metadata URL with ".sig" appended to its path, under the same URL policy.
 * Verification is skipped entirely when no public key PEM is given. Otherwise a failed fetch, an
 * empty or oversized signature, a key under 3072 bits or a failed RSA-PSS SHA-256 check all throw.
 */
using System.Security.Cryptography;
using QuaroFen.Core.Net;

namespace QuaroFen.Core.Security;

public static class MetadataSignature
{
    public static async Task VerifyAsync(HttpClient http, string metadataUrl, ReadOnlyMemory<byte> bytes, string publicKeyPem, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem)) return;

        // The signature is published next to the metadata file
        // (e.g. manifest.json.sig).
        var signatureUrl = new UriBuilder(metadataUrl);
        signatureUrl.Path += ".sig";
        UrlPolicy.EnsureAllowed(signatureUrl.Uri.AbsoluteUri, "Metadata signature");
        using var response = await http.GetAsync(signatureUrl.Uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A declared length over 2048 bytes is rejected before any body is read; a missing length
        // falls through to the bounded read.
        if (response.Content.Headers.ContentLength is > 2048)
            throw new PatchUnavailableException("Metadata signature is invalid.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // One byte larger than the limit, so a body of 2049 bytes or more fills the buffer and is
        // caught by the check below.
        var signature = new byte[2049];
        var length = 0;
        while (length < signature.Length && await stream.ReadAsync(signature.AsMemory(length), cancellationToken) is var read && read > 0) length += read;
        if (length == 0 || length > 2048)
            throw new PatchUnavailableException("Metadata signature is invalid.");

        Verify(bytes.Span, signature.AsSpan(0, length), publicKeyPem);
    }

    public static void Verify(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> signature, string publicKeyPem)
    {
        using var rsa = RSA.Create();
        // ImportFromPem throws on a malformed PEM, so a bad key fails instead of skipping
        // verification.
        rsa.ImportFromPem(publicKeyPem);
        // Pin the key size and scheme so a weak pinned key cannot be substituted.
        if (rsa.KeySize < 3072 || !rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new PatchUnavailableException("Release metadata signature was refused.");
    }
}
