// A stand-in for the Certes ACME client library, written here: keys, the well-known
// directories and the downloaded certificate chain.
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Certes;

public static class WellKnownServers
{
    public static Uri LetsEncryptV2 { get; set; } = new("https://acme-v02.api.letsencrypt.org/directory");
    public static Uri LetsEncryptStagingV2 { get; set; } = new("https://acme-staging-v02.api.letsencrypt.org/directory");

    /// <summary>PEM file of a further root the ACME server's TLS certificate may chain to (a local test server).</summary>
    public static string TrustedCertificate { get; set; }

    internal static bool Trusts(X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        if (errors != SslPolicyErrors.RemoteCertificateChainErrors || string.IsNullOrEmpty(TrustedCertificate) || certificate is null)
        {
            return false;
        }

        using X509Chain own = new();
        own.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        own.ChainPolicy.CustomTrustStore.ImportFromPemFile(TrustedCertificate);
        return own.Build(new X509Certificate2(certificate));
    }
}

public enum KeyAlgorithm
{
    /// <summary>
    /// Only ES256 exists in this stub, while Certes also offers ES384, ES512 and RS256.
    /// </summary>
    ES256,
}

public interface IKey
{
    string ToPem();
}

public static class KeyFactory
{
    /// <summary>
    /// Both arguments are ignored, so every key is a P-256 key, while Certes creates a key of the
    /// algorithm asked for.
    /// </summary>
    public static IKey NewKey(KeyAlgorithm algorithm, int? keySize = null) => new EcKey(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static IKey FromPem(string pem)
    {
        // Only EC keys load here, so an RSA PEM fails, while Certes reads RSA keys as well.
        ECDsa key = ECDsa.Create();
        key.ImportFromPem(pem);
        return new EcKey(key);
    }
}

/// <summary>An ES256 account key: signs the JWS and gives its JWK and thumbprint (RFC 7638).</summary>
internal sealed class EcKey(ECDsa key) : IKey
{
    public string ToPem() => key.ExportPkcs8PrivateKeyPem();

    public Dictionary<string, string> Jwk()
    {
        ECParameters point = key.ExportParameters(false);
        return new() { ["crv"] = "P-256", ["kty"] = "EC", ["x"] = Base64Url.Encode(point.Q.X), ["y"] = Base64Url.Encode(point.Q.Y) };
    }

    public string Thumbprint() => Base64Url.Encode(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Jwk())));

    public string Sign(string input) => Base64Url.Encode(key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256));
}

internal static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

public class AcmeException : Exception
{
    public AcmeException(string message) : base(message)
    {
    }
}

public interface IEncodable
{
    byte[] ToDer();
}

internal sealed record DerCertificate(byte[] Der) : IEncodable
{
    public byte[] ToDer() => Der;
}

/// <summary>The PEM chain the server hands out: the leaf first, then its issuers.</summary>
public class CertificateChain
{
    internal CertificateChain(string pem)
    {
        X509Certificate2Collection blocks = [];
        blocks.ImportFromPem(pem);
        if (blocks.Count == 0)
        {
            throw new AcmeException("The certificate chain holds no certificate.");
        }

        Certificate = new DerCertificate(blocks[0].RawData);
        Issuers = blocks.Skip(1).Select(x => (IEncodable)new DerCertificate(x.RawData)).ToList();
    }

    public IEncodable Certificate { get; }

    public IList<IEncodable> Issuers { get; }

    /// <summary>The ARI certificate id: base64url(authority key identifier) "." base64url(serial).</summary>
    public string GetRenewalInfoCertificateId()
    {
        using X509Certificate2 leaf = X509CertificateLoader.LoadCertificate(Certificate.ToDer());
        ReadOnlyMemory<byte>? keyId = leaf.Extensions.OfType<X509AuthorityKeyIdentifierExtension>().FirstOrDefault()?.KeyIdentifier;
        return keyId is null ? null : Base64Url.Encode(keyId.Value.Span) + "." + Base64Url.Encode(leaf.SerialNumberBytes.Span);
    }
}
