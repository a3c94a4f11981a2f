/*
 * Starts the Avalonia desktop application and provides a TLS certificate validation callback for
 * update connections. Certificates the platform accepts pass unchanged; when only chain errors are
 * reported, the server is accepted only if its chain builds to one bundled root certificate. That
 * root is parsed from embedded PEM when the class is first used and rejected unless its SHA-256
 * hash matches a stored value.
 */
using Avalonia;
using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MMO.Launcher;

internal static class TrustedUpdateTransport
{
    /// <summary>
    /// Has the shape of a RemoteCertificateValidationCallback; a missing certificate, a name
    /// mismatch or a missing remote certificate always fail, so only chain errors reach the custom
    /// check.
    /// </summary>
    internal static bool Validate(
        object? sender,
        X509Certificate? certificate,
        X509Chain? presentedChain,
        SslPolicyErrors errors)
    {
        if (certificate is null)
        {
            return false;
        }
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }
        if ((errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
        {
            return false;
        }

        // A plain X509Certificate is wrapped in a new X509Certificate2 that this method owns and
        // disposes; a passed-in X509Certificate2 belongs to the caller and is left alone.
        bool disposeCertificate = certificate is not X509Certificate2;
        X509Certificate2 leaf = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
        try
        {
            using X509Chain chain = new();
            // Trusts only the bundled root and turns off revocation checks and certificate
            // downloads, so the chain is built from the presented certificates alone.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(TestPortalRoot);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            if (presentedChain is not null)
            {
                // Starts at index 1 to skip the leaf, and leaves the bundled root out of the extra
                // store since it is already the custom trust anchor.
                for (int index = 1; index < presentedChain.ChainElements.Count; index++)
                {
                    var candidate = presentedChain.ChainElements[index].Certificate;
                    if (!candidate.RawData.AsSpan().SequenceEqual(TestPortalRoot.RawData))
                    {
                        chain.ChainPolicy.ExtraStore.Add(candidate);
                    }
                }
            }
            // Besides a successful build, the chain's last element must equal the bundled root
            // byte for byte.
            return chain.Build(leaf) &&
                chain.ChainElements.Count > 0 &&
                chain.ChainElements[^1].Certificate.RawData.AsSpan().SequenceEqual(TestPortalRoot.RawData);
        }
        finally
        {
            if (disposeCertificate)
            {
                leaf.Dispose();
            }
        }
    }

    private const string TestPortalRootSha256 =
        "27c36d50e3a4b0dc1eeb6c057083078bf40379a460f2809156e591a2fbfd2751";
    private const string TestPortalRootPem = """
        -----BEGIN CERTIFICATE-----
        MIIBozCCAUqgAwIBAgIRALKXrSYpZNPF3f+ooteH7+YwCgYIKoZIzj0EAwIwMDEu
        MCwGA1UEAxMlQ2FkZHkgTG9jYWwgQXV0aG9yaXR5IC0gMjAyNiBFQ0MgUm9vdDAe
        Fw0yNjA4MjUxOTQ3MjNaFw0zNjA3MDMxOTQ3MjNaMDAxLjAsBgNVBAMTJUNhZGR5
        IExvY2FsIEF1dGhvcml0eSAtIDIwMjYgRUNDIFJvb3QwWTATBgcqhkjOPQIBBggq
        hkjOPQMBBwNCAAS5JijzRY6RuXjeAbgnuKrlEHdtlCff1KWGfwRKtmWnaOSPzRSp
        a/DLib+urfE7Qifnl1DfbeFfSGKJ9aWhbSQPo0UwQzAOBgNVHQ8BAf8EBAMCAQYw
        EgYDVR0TAQH/BAgwBgEB/wIBATAdBgNVHQ4EFgQUDPCN/9IRFW1cVGLMdL4afstn
        dNgwCgYIKoZIzj0EAwIDRwAwRAIgbc0ZJ9eVbz0TIEijAxHrXqiIeMz0T/BQvR6d
        wWmsQOYCIFL04WViwZvadgB1GvMH9CfyJp4Jn4GScyEDHvtwmwqN
        -----END CERTIFICATE-----
        """;

    private static readonly X509Certificate2 TestPortalRoot = LoadPinnedRoot();

    /// <summary>
    /// A hash mismatch throws CryptographicException; since this runs in a static initializer,
    /// callers see it as a TypeInitializationException on first use of the class.
    /// </summary>
    private static X509Certificate2 LoadPinnedRoot()
    {
        var certificate = X509Certificate2.CreateFromPem(TestPortalRootPem.AsSpan());
        string actual = Convert.ToHexString(SHA256.HashData(certificate.RawData)).ToLowerInvariant();
        if (!string.Equals(actual, TestPortalRootSha256, StringComparison.Ordinal))
        {
            certificate.Dispose();
            throw new CryptographicException("The bundled update transport root has an unexpected identity.");
        }
        return certificate;
    }
}

internal static class Program
{
    /// <summary>
    /// Main starts the desktop lifetime, which runs the application until it shuts down.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
