/*
 * Lazily loads a PKCS#12 certificate embedded as a resource beside LostMasterKeyCommand, checks
 * that it has a private key and has already expired, and returns it again as PFX bytes protected
 * by the same password.
 */
using System.Security.Cryptography.X509Certificates;

namespace CalvaDor.Commands.MasterKeyCommands;

public static class LostMasterKeyDummyValues
{
    public const string LostMasterKeyDummyCertificatePassword = "Password01!";

    /// <summary>
    /// Lazy runs the loader once, on the first read of Value, and caches the result. An exception
    /// thrown in the loader is cached too and rethrown on later reads.
    /// </summary>
    public static readonly Lazy<byte[]> LostMasterKeyDummyCertificate = new(() =>
    {
        // The resource name is built from the command's namespace, so moving that class to another
        // namespace changes the name that is looked up.
        var resourceName = typeof(LostMasterKeyCommand).Namespace + ".LostMasterKeyDummyCertificate.pfx";

        using var stream = typeof(LostMasterKeyCommand).Assembly
            .GetManifestResourceStream(resourceName);

        if (stream == null || stream.Length == 0)
        {
            throw new Exception($"The resource {resourceName} could not be loaded.");
        }

        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);

        // Exportable lets the Export call below include the private key.
        var certificate = X509CertificateLoader.LoadPkcs12(bytes, LostMasterKeyDummyCertificatePassword, X509KeyStorageFlags.Exportable);

        if (!certificate.HasPrivateKey)
        {
            throw new Exception($"The dummy certificate loaded from {resourceName} does not have the private key.");
        }

        if (certificate.NotAfter > DateTime.UtcNow)
        {
            throw new Exception($"The dummy certificated loaded from {resourceName} should already be expired. This will hint to people the certificate needs to be updated.");
        }        
        
        return certificate.Export(X509ContentType.Pfx, LostMasterKeyDummyCertificatePassword);
    });
}
