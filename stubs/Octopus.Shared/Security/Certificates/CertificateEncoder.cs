// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Serilog;

namespace Octopus.Shared.Security.Certificates;

/// <summary>
/// Turns certificates into text and back: a certificate with its private key travels as a
/// Base64 PKCS#12 (PFX) blob, one without as Base64 DER.
/// </summary>
public static class CertificateEncoder
{
    /// <summary>The certificate and its private key as a PFX blob that can be loaded again.</summary>
    public static byte[] Export(X509Certificate2 certificate)
        => certificate.HasPrivateKey ? certificate.Export(X509ContentType.Pfx) : certificate.Export(X509ContentType.Cert);

    public static string ToBase64String(X509Certificate2 certificate) => Convert.ToBase64String(Export(certificate));

    /// <summary>A certificate (with its private key when the blob holds one) from Base64 PFX or DER text.</summary>
    public static X509Certificate2 FromBase64String(string? base64Certificate, ILogger? logger = null)
    {
        if (string.IsNullOrWhiteSpace(base64Certificate))
            throw new ArgumentException("No certificate data was given.", nameof(base64Certificate));
        var bytes = Convert.FromBase64String(base64Certificate);
        var certificate = Load(bytes, null);
        logger?.Debug("Loaded certificate {Subject} with thumbprint {Thumbprint}", certificate.Subject, certificate.Thumbprint);
        return certificate;
    }

    /// <summary>
    /// The certificate with the given thumbprint: taken from this user's personal store when it is
    /// there with its private key, else loaded from the Base64 text, which must hold that thumbprint.
    /// </summary>
    public static X509Certificate2 FromBase64String(string thumbprint, string base64Certificate, ILogger? logger = null)
        => FromBase64String(thumbprint, base64Certificate, StoreName.My, logger);

    public static X509Certificate2 FromBase64String(string thumbprint, string base64Certificate, StoreName storeName, ILogger? logger = null)
    {
        var stored = FindInStore(thumbprint, storeName, StoreLocation.CurrentUser);
        if (stored != null)
        {
            logger?.Debug("Found certificate {Thumbprint} in the {StoreName} store", thumbprint, storeName);
            return stored;
        }

        var certificate = FromBase64String(base64Certificate, logger);
        if (!string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException($"The certificate data holds the certificate with thumbprint {certificate.Thumbprint}, not {thumbprint}.");
        return certificate;
    }

    /// <summary>Only the public part of the certificate, whatever the Base64 text holds.</summary>
    public static X509Certificate2 FromBase64StringPublicKeyOnly(string base64Certificate)
    {
        var bytes = Convert.FromBase64String(base64Certificate);
        try
        {
            return X509CertificateLoader.LoadCertificate(bytes);
        }
        catch (CryptographicException)
        {
            using var withKey = X509CertificateLoader.LoadPkcs12(bytes, null);
            return X509CertificateLoader.LoadCertificate(withKey.RawData);
        }
    }

    /// <summary>A certificate and its private key from a PFX file.</summary>
    public static X509Certificate2 FromPfxFile(string pfxFilePath, string? password, ILogger? logger = null)
    {
        if (!File.Exists(pfxFilePath))
            throw new FileNotFoundException($"The certificate file {pfxFilePath} could not be found.", pfxFilePath);
        var certificate = Load(File.ReadAllBytes(pfxFilePath), password);
        logger?.Debug("Loaded certificate {Subject} with thumbprint {Thumbprint} from {Path}", certificate.Subject, certificate.Thumbprint, pfxFilePath);
        if (!certificate.HasPrivateKey)
            throw new CryptographicException($"The certificate in {pfxFilePath} has no private key.");
        return certificate;
    }

    /// <summary>
    /// Puts the certificate with its private key into this user's personal store (unless it is there
    /// already) and returns it as the store holds it.
    /// </summary>
    public static X509Certificate2 WriteCertificateToStore(string thumbprint, string base64Certificate, string? password, ILogger? logger = null)
    {
        var existing = FindInStore(thumbprint, StoreName.My, StoreLocation.CurrentUser);
        if (existing != null) return existing;

        var certificate = Load(Convert.FromBase64String(base64Certificate), password, persistKey: true);
        if (!string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException($"The certificate data holds the certificate with thumbprint {certificate.Thumbprint}, not {thumbprint}.");

        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }
        logger?.Information("Added certificate {Thumbprint} to the personal certificate store", thumbprint);
        return FindInStore(thumbprint, StoreName.My, StoreLocation.CurrentUser) ?? certificate;
    }

    static X509Certificate2 Load(byte[] bytes, string? password, bool persistKey = false)
    {
        if (X509Certificate2.GetCertContentType(bytes) != X509ContentType.Pkcs12)
            return X509CertificateLoader.LoadCertificate(bytes);
        var flags = X509KeyStorageFlags.Exportable | (persistKey ? X509KeyStorageFlags.PersistKeySet : X509KeyStorageFlags.DefaultKeySet);
        return X509CertificateLoader.LoadPkcs12(bytes, password, flags);
    }

    static X509Certificate2? FindInStore(string thumbprint, StoreName storeName, StoreLocation location)
    {
        if (string.IsNullOrWhiteSpace(thumbprint)) return null;
        try
        {
            using var store = new X509Store(storeName, location);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            return found.FirstOrDefault(c => c.HasPrivateKey);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
