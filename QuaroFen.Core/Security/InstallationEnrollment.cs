/*
 * Manages a per-user client certificate for a guard relay. CreateInstallationCertificate makes a
 * self-signed RSA certificate whose private key is non-exportable in the software key store.
 * RegisterAsync enrolls a certificate over a TLS connection pinned to one server certificate: it
 * signs a server nonce and returns the thumbprint string the server sends back. PersistThumbprint
 * writes a thumbprint to a per-user file. LoadPersistedThumbprint copies that value into
 * GuardRelayOptions, but only when none is set yet and the CurrentUser My store holds a matching
 * certificate with a private key.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace QuaroFen.Core.Security;

public static class InstallationEnrollment
{
    private static string StatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "L2Brisato", "guard-installation.txt");

    private static void PersistThumbprint(string thumb)
    {
        // Only IO and access errors are swallowed, which makes persisting best effort; other
        // exceptions still propagate.
        try { Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!); File.WriteAllText(StatePath, thumb); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {}
    }

    public static void LoadPersistedThumbprint(GuardRelayOptions options)
    {
        // An already configured thumbprint always wins, and the file is not read.
        if (!string.IsNullOrWhiteSpace(options.ClientCertificateThumbprint) || !File.Exists(StatePath)) return;
        var thumb = File.ReadAllText(StatePath).Trim();
        // Anything other than exactly 40 hex characters is ignored silently, leaving the option
        // unset.
        if (thumb.Length != 40 || !thumb.All(Uri.IsHexDigit)) return;
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // validOnly is false, so an expired certificate still matches as long as it has a private
        // key.
        if (store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Cast<X509Certificate2>().Any(c => c.HasPrivateKey))
            options.ClientCertificateThumbprint = thumb;
    }

    private static X509Certificate2 CreateInstallationCertificate()
    {
        // A fresh GUID in "N" form, 32 hex digits without dashes, names both the key container and
        // the subject, so each call creates a distinct key.
        var name = Guid.NewGuid().ToString("N");
        var parameters = new CngKeyCreationParameters { Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider, ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing };
        // Requests a 3072-bit RSA key through the CNG "Length" property, passed as the four bytes
        // of an int.
        parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
        using var cngKey = CngKey.Create(CngAlgorithm.Rsa, "L2Brisato.Guard.Installation." + name, parameters);
        using var rsa = new RSACng(cngKey);
        var request = new CertificateRequest("CN=BRISATO Installation " + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // This OID is id-kp-clientAuth, which limits the certificate to TLS client authentication.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.2") }, true));
        // NotBefore is set five minutes in the past to tolerate clock skew with the server; the
        // certificate is valid for one year.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static async Task<string> RegisterAsync(GuardRelayOptions options, X509Certificate2 certificate, CancellationToken cancellationToken)
    {
        using var socket = new System.Net.Sockets.TcpClient();
        await socket.ConnectAsync(options.Host, options.EnrollPort, cancellationToken);
        // Chain and name errors are ignored. The server is accepted only if its certificate is
        // within its validity window and the SHA-256 of its DER matches options.CertificateSha256.
        // The match ignores case, because ToHexString yields uppercase.
        using var ssl = new SslStream(socket.GetStream(), false, (_, server, _, _) =>
        {
            if (server is null) return false;
            using var pinned = new X509Certificate2(server);
            return DateTime.UtcNow >= pinned.NotBefore.ToUniversalTime()
                   && DateTime.UtcNow <= pinned.NotAfter.ToUniversalTime()
                   && Convert.ToHexString(SHA256.HashData(pinned.RawData)).Equals(options.CertificateSha256, StringComparison.OrdinalIgnoreCase);
        });
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = options.Host, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }, cancellationToken);
        // The exchange opens with an 8-byte ASCII tag and then a one-byte command.
        await ssl.WriteAsync(Encoding.ASCII.GetBytes("NYRAGRD1"), cancellationToken);
        await ssl.WriteAsync(new byte[] { 3 }, cancellationToken); // enrollment command

        var nonce = new byte[32];
        // ReadExactlyAsync throws if the server closes before sending all 32 nonce bytes.
        await ssl.ReadExactlyAsync(nonce, cancellationToken);
        using var rsa = certificate.GetRSAPrivateKey() ?? throw new InvalidOperationException("Installation key is missing.");
        // Signing the server's nonce with the certificate's key proves possession of that private
        // key.
        var signature = rsa.SignData(nonce, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var certificateDer = certificate.RawData;
        await WriteBlockAsync(ssl, certificateDer, cancellationToken);
        await WriteBlockAsync(ssl, signature, cancellationToken);
        var status = new byte[1];
        await ssl.ReadExactlyAsync(status, cancellationToken);
        // Any status byte other than 1 is treated as a refusal.
        if (status[0] != 1) throw new InvalidOperationException("Installation enrollment was refused.");
        var header = new byte[2];
        await ssl.ReadExactlyAsync(header, cancellationToken);
        // Big-endian 16-bit length; for example, bytes 0x00 0x28 give 40 bytes of ASCII
        // thumbprint.
        var length = (header[0] << 8) | header[1];
        var thumb = new byte[length];
        await ssl.ReadExactlyAsync(thumb, cancellationToken);
        return Encoding.ASCII.GetString(thumb);
    }

    private static async Task WriteBlockAsync(Stream stream, byte[] value, CancellationToken cancellationToken)
    {
        // Two-byte big-endian prefix; for example, a 384-byte signature from a 3072-bit key is
        // sent as 0x01 0x80.
        var length = new[] { (byte)(value.Length >> 8), (byte)value.Length };
        await stream.WriteAsync(length, cancellationToken);
        await stream.WriteAsync(value, cancellationToken);
    }
}
