using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PhoneLink.Core;

/// <summary>
/// This device's long-lived self-signed certificate (ECDSA P-256 with its key), kept as a PKCS#12
/// file. Peers pin it by <see cref="Fingerprint"/>, the SHA-256 of the certificate.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    public const string FileName = "identity.pfx";

    private DeviceIdentity(X509Certificate2 cert)
    {
        Certificate = cert;
        Fingerprint = FingerprintOf(cert.RawData);
    }

    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneLink");

    public X509Certificate2 Certificate { get; }

    /// <summary>Upper-case hex SHA-256 of the DER certificate.</summary>
    public string Fingerprint { get; }

    /// <summary>The first eight hex digits of the fingerprint, for people to read.</summary>
    public string ShortId => Fingerprint[..8];

    public static string FingerprintOf(byte[] rawCertificate) => Convert.ToHexString(SHA256.HashData(rawCertificate));

    public static DeviceIdentity LoadOrCreate(string? dir)
    {
        dir ??= DefaultDirectory;
        var path = Path.Combine(dir, FileName);
        if (File.Exists(path))
        {
            try { return new DeviceIdentity(X509CertificateLoader.LoadPkcs12FromFile(path, null)); }
            catch (CryptographicException e) { PhoneLinkLog.Error("identity unreadable, making a new one", e); }
        }
        Directory.CreateDirectory(dir);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest($"CN=PhoneLink {Environment.MachineName}", key, HashAlgorithmName.SHA256);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        var pfx = cert.Export(X509ContentType.Pkcs12);
        File.WriteAllBytes(path, pfx);
        // Reloaded from the PKCS#12 bytes so the key is a persisted one that SslStream can use on
        // every platform.
        return new DeviceIdentity(X509CertificateLoader.LoadPkcs12(pfx, null));
    }

    public void Dispose() => Certificate.Dispose();
}
