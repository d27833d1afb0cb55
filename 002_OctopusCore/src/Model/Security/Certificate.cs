/*
 * A stored certificate held as base64 text that can be turned into an X509Certificate2. One
 * decoded certificate is cached in a static field shared by every instance, keyed by its base64
 * text, so repeated calls for the same certificate skip decoding.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Octopus.Shared.Security.Certificates;

namespace Octopus.Core.Model.Security
{
    public class Certificate
    {
        static Tuple<string, X509Certificate2> cache;
        public static string SingletonId = "certificate-global";
        public static string AzureId = "certificate-azure";

        public Certificate(string certificateBase64Encoded)
        {
            Guard.ArgumentNotNullOrEmpty(certificateBase64Encoded, "certificateBase64Encoded");
            CertificateBase64Encoded = certificateBase64Encoded;
        }

        public string Id { get; private set; }

        public string CertificateBase64Encoded { get; set; }

        public X509Certificate2 CreateX509Certificate()
        {
            // Reads the shared cache into a local, so the text check and the returned certificate
            // come from the same tuple even if another call replaces it.
            var c = cache;
            if (c != null)
            {
                if (c.Item1 == CertificateBase64Encoded)
                {
                    return c.Item2;
                }
            }

            var certificate = CertificateEncoder.FromBase64String(CertificateBase64Encoded);
            // Only the most recently decoded certificate is kept, so alternating between two
            // certificates decodes on every call.
            cache = new Tuple<string, X509Certificate2>(CertificateBase64Encoded, certificate);
            return certificate;
        }
    }
}
