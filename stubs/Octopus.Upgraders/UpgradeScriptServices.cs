// Stand-in for the Octopus.Upgraders library (outside code that no registry here serves): the service contracts its upgrade scripts use, written from this program's implementations.
using Org.BouncyCastle.X509;

namespace Octopus.Upgraders;

/// <summary>
/// Lets an upgrade script encrypt and decrypt values with the server's master key: strings as
/// Base64 text, or whole streams.
/// </summary>
public interface IUpgradeScriptEncryption
{
    string Encrypt(string plaintext);
    string Decrypt(string ciphertext);
    Stream CreateEncryptingStream(Stream output);
    Stream CreateDecryptingStream(Stream input);
}

/// <summary>
/// Lets an upgrade script read stored certificates the same way the server does.
/// </summary>
public interface IUpgradeScriptCertificateParser
{
    UpgradeScriptCertificateParseResult Parse(byte[] rawCert, string password);
    string CalculateThumbprint(X509Certificate certificate);
    IEnumerable<string> GetSubjectAlternativeNames(X509Certificate certificate);
}

/// <summary>
/// What an upgrade script learns from a parsed certificate: its format name, whether it holds a
/// private key (the key itself is never passed on), the certificate and its chain.
/// </summary>
public class UpgradeScriptCertificateParseResult
{
    public UpgradeScriptCertificateParseResult(string format, bool hasPrivateKey, X509Certificate certificate, IEnumerable<X509Certificate> certificateChain)
    {
        Format = format;
        HasPrivateKey = hasPrivateKey;
        Certificate = certificate;
        CertificateChain = (certificateChain ?? Enumerable.Empty<X509Certificate>()).ToArray();
    }

    public string Format { get; }
    public bool HasPrivateKey { get; }
    public X509Certificate Certificate { get; }
    public IReadOnlyList<X509Certificate> CertificateChain { get; }
}
