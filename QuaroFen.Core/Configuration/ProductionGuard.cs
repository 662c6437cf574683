/*
 * Builds the built-in guard relay settings: enabled, relay host, ports, a certificate SHA-256
 * fingerprint and a PEM public key for manifest signatures, with the approved manifest hash and
 * client certificate thumbprint left empty. LauncherConfig uses it both for new config files and
 * for files without a Guard section.
 */
using QuaroFen.Core.Security;

namespace QuaroFen.Core.Configuration;

public static class ProductionGuard
{
    /// <summary>
    /// Expression body creates a new instance on every call, so a caller changing one config's
    /// guard never affects another.
    /// </summary>
    public static GuardRelayOptions Create() => new()
    {
        Enabled = true,
        Host = "203.0.113.10",
        Port = 2443,
        EnrollPort = 2444,
        LocalPort = 2106,
        CertificateSha256 = "FFA2B5B48EDB237FA3DAFB2AC4FB9223DA98F9344D6E3952E1DD36611C814C70",
        ApprovedManifestSha256 = "",
        ClientCertificateThumbprint = "",
        ManifestSigningPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAwD5luohIFl2+W/Mo9pe0
E1tWKIoRpmHaPQz8zYA8NqMwzOjih9Jbua1Wr9HVI443HKFXYtiGGHeu0xzzDcpn
QtpGYkpPxwKx92aqVZUBHJh/+/mcx7yTDd5d/yZYR+M1Mj4XK4wf6XbwCqjHxy/u
YWND7cOQpxmSHQtRoPRND7uZhZ2hvnFOgdo+OIDGauvcvqglfCXeXY75I8dNrymR
tBaSMocVwlVQG4YHHiQVftEWIdbGExrW+3eTk4/LZuuEOxIEh/qoqtBw29kqhOf3
9K7KKAU90iaZsX5/ltVR5ctKWpjiOAYC/9K5S+Ac5VmvarJ1e8U++WyTP2Xn1xCp
xoKxOyjXJzv6nGVCYN/R+OyaDZVlbWLWbk+jmdcISYh7xgzlHyk2SYQLZc2VEJsN
u47v13gWlq6Qvna0qJjRelwAyLQg0KmWX7/mlbXhAX0OAzeroqYjEpS1jf5cLCrQ
WwGkFTyJz+EDmGO6GJqsdtT6Rht6t36NtuCwCuY0kTAyE1vfjo75J+a0R82Jt3jC
bmHA6puo4K4Y7MRKdgKOJw4rzupk5m3iFmtNsSaIplpUcbmxgOKLT3zUYiDGWaqm
P87M7dS9Hdyyjkvz3T5JpGtLxm6ODeK7KMwF1CbsPZivFDQ3FfJBEK5rvn9Fq9PW
QW2aNsy2U4dA+vdy7YVSDF0CAwEAAQ==
-----END PUBLIC KEY-----
"""
    };
}
