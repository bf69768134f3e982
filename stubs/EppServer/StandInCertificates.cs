// Part of the stand-in for the .QA registry's EPP server (see README.md): its own CA, the server
// certificate for localhost and the registrars' client certificate, made on its first start.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QAEppRegistrar.Stubs;

/// <summary>
/// The stand-in's certificates: a CA of its own that this machine trusts, the server certificate it issued
/// for localhost, and the client certificate it issued, written as a .pfx file without a password
/// </summary>
public class StandInCertificates
{
    private const string TrustedCopy = "/usr/local/share/ca-certificates/qaeppregistrar-stand-in-ca.crt";

    /// <summary>
    /// The stand-in's CA, which issued both other certificates
    /// </summary>
    public X509Certificate2 Authority { get; private init; }

    /// <summary>
    /// The server certificate, with its private key
    /// </summary>
    public X509Certificate2 Server { get; private init; }

    /// <summary>
    /// The path of the client certificate's .pfx file, for EppClient.CertificatePath
    /// </summary>
    public string ClientCertificatePath { get; private init; }

    /// <summary>
    /// Loads the certificates from the folder, making them first when there are none yet,
    /// and has this machine trust the CA
    /// </summary>
    public static StandInCertificates Ensure(string folder)
    {
        var authorityPath = Path.Combine(folder, "ca.crt");
        var serverPath = Path.Combine(folder, "server.pfx");
        var clientPath = Path.Combine(folder, "client.pfx");
        if (!File.Exists(authorityPath) || !File.Exists(serverPath) || !File.Exists(clientPath))
        {
            Directory.CreateDirectory(folder);
            Make(authorityPath, serverPath, clientPath);
        }

        Trust(authorityPath);
        return new StandInCertificates
        {
            Authority = X509CertificateLoader.LoadCertificateFromFile(authorityPath),
            Server = X509CertificateLoader.LoadPkcs12FromFile(serverPath, null),
            ClientCertificatePath = clientPath
        };
    }

    /// <summary>
    /// Whether a client's certificate was issued by the stand-in's CA
    /// </summary>
    public bool IssuedByAuthority(X509Certificate certificate)
    {
        if (certificate == null)
            return false;

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Authority);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(new X509Certificate2(certificate));
    }

    private static void Make(string authorityPath, string serverPath, string clientPath)
    {
        using var authorityKey = RSA.Create(2048);
        var request = new CertificateRequest("CN=QAEppRegistrar stand-in CA", authorityKey,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));

        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        File.WriteAllBytes(serverPath, Issue(authority, "CN=localhost", "1.3.6.1.5.5.7.3.1", names.Build()));
        File.WriteAllBytes(clientPath, Issue(authority, "CN=QAEppRegistrar stand-in registrar", "1.3.6.1.5.5.7.3.2", null));
        File.WriteAllText(authorityPath, authority.ExportCertificatePem());
    }

    private static byte[] Issue(X509Certificate2 authority, string subject, string usage, X509Extension names)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usage) }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));
        if (names != null)
            request.CertificateExtensions.Add(names);

        using var certificate = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(2), RandomNumberGenerator.GetBytes(16));
        using var withKey = certificate.CopyWithPrivateKey(key);
        return withKey.Export(X509ContentType.Pkcs12);
    }

    private static void Trust(string authorityPath)
    {
        var pem = File.ReadAllText(authorityPath);
        if (File.Exists(TrustedCopy) && File.ReadAllText(TrustedCopy) == pem)
            return;

        try
        {
            File.WriteAllText(TrustedCopy, pem);
            using var update = Process.Start("update-ca-certificates");
            update.WaitForExit();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"This machine does not trust the stand-in's CA yet ({ex.Message}): " +
                $"as root, copy {authorityPath} to {TrustedCopy} and run update-ca-certificates.");
        }
    }
}
