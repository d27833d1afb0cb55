// Stand-in for the Certes ACME client library (outside code that no registry here serves): written from this program's calls.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Certes;

public enum KeyAlgorithm
{
    ES256
}

/// <summary>An account or certificate private key.</summary>
public interface IKey
{
    KeyAlgorithm Algorithm { get; }
    string ToPem();
}

public static class KeyFactory
{
    public static IKey NewKey(KeyAlgorithm algorithm)
    {
        return algorithm switch
        {
            KeyAlgorithm.ES256 => new EcKey(ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            _ => throw new NotSupportedException($"The key algorithm {algorithm} is not supported.")
        };
    }

    public static IKey FromPem(string pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
            throw new ArgumentException("No key PEM was given.", nameof(pem));
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return new EcKey(key);
    }
}

sealed class EcKey(ECDsa key) : IKey
{
    public ECDsa Key { get; } = key;
    public KeyAlgorithm Algorithm => KeyAlgorithm.ES256;
    public string ToPem() => Key.ExportPkcs8PrivateKeyPem();
}

/// <summary>The subject of a certificate signing request.</summary>
public class CsrInfo
{
    public string? CommonName { get; set; }
}

/// <summary>An issued certificate with its issuers, as PEM.</summary>
public class CertificateChain
{
    public CertificateChain(string certificateChainPem)
    {
        Pem = certificateChainPem;
    }

    public string Pem { get; }

    public PfxBuilder ToPfx(IKey certificateKey) => new(Pem, certificateKey);
}

/// <summary>Packs a certificate (with its issuers) and its private key into PKCS#12 bytes.</summary>
public class PfxBuilder
{
    readonly string chainPem;
    readonly IKey key;

    public PfxBuilder(string chainPem, IKey key)
    {
        this.chainPem = chainPem;
        this.key = key;
    }

    public byte[] Build(string friendlyName, string password)
    {
        using var certificate = X509Certificate2.CreateFromPem(chainPem, key.ToPem());
        var collection = new X509Certificate2Collection(certificate);
        var issuers = new X509Certificate2Collection();
        issuers.ImportFromPem(chainPem);
        foreach (var issuer in issuers.Skip(1))
            collection.Add(issuer);
        if (OperatingSystem.IsWindows())
            certificate.FriendlyName = friendlyName;
        return collection.Export(X509ContentType.Pkcs12, password)!;
    }
}
