/*
 * Wraps a TCP connection in TLS 1.3, on either the accepting or the connecting side. Both sides
 * present the local DeviceIdentity certificate. Validation accepts any non-null peer certificate
 * and skips revocation checks; the peer's raw certificate bytes go into the LinkConnection.
 * Connecting and handshaking share a 10-second limit linked to the caller's token. On any failure
 * the SSL stream and the socket are disposed before the exception is rethrown.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace PhoneLink.Core;

/// <summary>
/// TLS 1.3 + mandatory mutual auth with self-signed certs.
/// </summary>
internal static class Tls
{
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);

    public static async Task<LinkConnection> AcceptAsync(TcpClient tcp, DeviceIdentity id, CancellationToken ct)
    {
        tcp.NoDelay = true;
        // With leaveInnerStreamOpen set to false, disposing the SSL stream also closes the network
        // stream underneath it.
        var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on caller cancellation or after HandshakeTimeout, whichever
            // comes first.
            timeout.CancelAfter(HandshakeTimeout);
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificateContext = SslStreamCertificateContext.Create(id.Certificate, new X509Certificate2Collection(), offline: true),
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                AllowRenegotiation = false,
                RemoteCertificateValidationCallback = static (_, cert, _, _) => cert is not null,
            }, timeout.Token).ConfigureAwait(false);
            var peer = ssl.RemoteCertificate ?? throw new AuthenticationException("No client certificate");
            // The DER bytes of the peer certificate are handed on with the connection.
            return new LinkConnection(tcp, ssl, peer.GetRawCertData());
        }
        catch
        {
            ssl.Dispose();
            tcp.Dispose();
            throw;
        }
    }

    public static async Task<LinkConnection> ConnectAsync(string host, int port, DeviceIdentity id, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        SslStream? ssl = null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A single deadline covers both the TCP connect and the TLS handshake.
            timeout.CancelAfter(HandshakeTimeout);
            await tcp.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            tcp.NoDelay = true;
            ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "phonelink",
                ClientCertificates = new X509CertificateCollection { id.Certificate },
                LocalCertificateSelectionCallback = (_, _, _, _, _) => id.Certificate,
                EnabledSslProtocols = SslProtocols.Tls13,
                // Pin-based identity; skip CRL/OCSP.
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = static (_, cert, _, _) => cert is not null,
            }, timeout.Token).ConfigureAwait(false);
            var peer = ssl.RemoteCertificate ?? throw new AuthenticationException("No server certificate");
            return new LinkConnection(tcp, ssl, peer.GetRawCertData());
        }
        catch
        {
            // If the connect itself failed, the SSL stream was never created; ssl is still null
            // and only the TCP client is disposed.
            ssl?.Dispose();
            tcp.Dispose();
            throw;
        }
    }
}
