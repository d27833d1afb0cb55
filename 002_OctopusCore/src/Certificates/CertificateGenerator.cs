/*
 * Creates self-signed RSA certificates whose validity window is based on the injected clock's UTC
 * time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Octopus.Time;

namespace Octopus.Core.Certificates
{
    public class CertificateGenerator : ICertificateGenerator
    {
        public const int RecommendedKeyBitLength = 2048;
        readonly IClock clock;

        public CertificateGenerator(IClock clock)
        {
            this.clock = clock;
        }

        public X509Certificate2 GenerateNew(string fullName)
        {
            return Generate(fullName, clock.GetUtcTime());
        }

        /// <summary>
        /// The same certificate, reloaded without X509KeyStorageFlags.Exportable so that its
        /// private key cannot be exported again.
        /// </summary>
        public X509Certificate2 GenerateNewNonExportable(string fullName)
        {
            using (var certificate = Generate(fullName, clock.GetUtcTime()))
            {
                // The round trip goes through a PKCS#12 blob with no password that is held only in
                // memory, and the original certificate is disposed when the using block ends.
                return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.DefaultKeySet);
            }
        }

        static X509Certificate2 Generate(string fullName, DateTimeOffset utcNow)
        {
            using (var rsa = RSA.Create(RecommendedKeyBitLength))
            {
                // fullName is parsed as an X.500 distinguished name, so it needs a form such as
                // CN=name.
                var cr = new CertificateRequest(fullName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Validity starts one day before now, so a verifier whose clock lags by up to a
                // day still accepts it, and it runs for a hundred years.
                return cr.CreateSelfSigned(utcNow.AddDays(-1), utcNow.AddYears(100));
            }

        }
    }
}
