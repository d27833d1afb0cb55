/*
 * Turns a stored certificate model into bytes or text in PKCS#12, DER or PEM form. Every path
 * first calls ParseCertificateData on the model to get the BouncyCastle certificate, any private
 * key bytes and the chain, then serializes what it needs. PEM goes through SerializeAsPem, PKCS#12
 * fills a Pkcs12Store, and DER encodes the primary certificate alone. Export picks the path by
 * format, and ExportPem is also public for callers that want to choose which parts appear.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Octopus.Core.Extensions;
using Octopus.Core.Model;

namespace Octopus.Core.Certificates
{
    public static class CertificateExporter
    {
        public static byte[] Export(Octopus.Core.Model.Certificate certificate, CertificateFormat format, string password = null)
        {
            switch (format)
            {
                case CertificateFormat.Pkcs12:
                    return ExportPfx(certificate, password);
                case CertificateFormat.Der:
                    return ExportDer(certificate);
                case CertificateFormat.Pem:
                    // PEM from Export carries only the primary certificate, with no key or chain;
                    // ASCII is enough because PEM output is base64 text between ASCII header
                    // lines.
                    return Encoding.ASCII.GetBytes(ExportPem(certificate, true, false, false));
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), "Unsupported export type")
                        .WithData("CertificateFormat", format);
            }
        }

        public static string ExportPem(Octopus.Core.Model.Certificate certificate, bool includePrimaryCertificate, bool includePrivateKey, bool includeChainCertificates)
        {
            // Rejects a request for nothing, and rejects the key plus the chain without the
            // primary certificate; every other combination passes. Output order is primary
            // certificate, then private key, then chain, each as its own PEM block.
            if (!includePrimaryCertificate && !includePrivateKey && !includeChainCertificates)
                throw new ArgumentException("One of includePrimaryCertificate, includePrivateKey, includeChainCertificates should be set");

            if (!includePrimaryCertificate && includePrivateKey && includeChainCertificates)
                throw new ArgumentException("It is not valid to export private-key with only chain certificates");

            var sb = new StringBuilder();

            var certifiedData = certificate.ParseCertificateData();

            if (includePrimaryCertificate)
                sb.Append(SerializeAsPem(certifiedData.X509Certificate.BouncyCastleCertificate));

            // A requested key is left out without error when the certificate has none, so the text
            // can hold fewer blocks than were asked for.
            if (includePrivateKey && certifiedData.HasPrivateKey)
                sb.Append(SerializeAsPem(PrivateKeyFactory.CreateKey(certifiedData.PrivateKeyBytes)));

            if (certifiedData.X509CertificateChain.Any() && includeChainCertificates)
                sb.Append(SerializeAsPem(certifiedData.X509CertificateChain.Select(cert => cert.BouncyCastleCertificate).ToArray()));

            return sb.ToString();
        }

        static byte[] ExportPfx(Octopus.Core.Model.Certificate certificate, string password)
        {
            var store = new Pkcs12StoreBuilder().Build();

            var certifiedData = certificate.ParseCertificateData();
#pragma warning disable CS0612
            var primaryCertificateEntry = new X509CertificateEntry(certifiedData.X509Certificate.BouncyCastleCertificate, certifiedData.X509Certificate.Pkcs12Attributes.ToDictionary(x => x.Key, x => x.Value));
#pragma warning restore CS0612
            var certificateFriendlyName = GetCertificateFriendlyName(certificate);

            if (certifiedData.HasPrivateKey)
            {
#pragma warning disable CS0612
                // With a key, the key entry is stored under the friendly name with the primary
                // certificate as its one-element chain, and the chain certificates are then added
                // as separate certificate entries.
                store.SetKeyEntry(certificateFriendlyName, new AsymmetricKeyEntry(PrivateKeyFactory.CreateKey(certifiedData.PrivateKeyBytes), certifiedData.PrivateKey.Pkcs12Attributes.ToDictionary(x => x.Key, x => x.Value)), new[] { primaryCertificateEntry });
#pragma warning restore CS0612

                for (var index = 0; index < certifiedData.X509CertificateChain.Count; index++)
                {
                    var chainCert = certifiedData.X509CertificateChain[index];
#pragma warning disable CS0612
                    // Chain certificates get positional aliases, so a two-certificate chain yields
                    // CA-0 and CA-1.
                    store.SetCertificateEntry($"CA-{index}", new X509CertificateEntry(chainCert.BouncyCastleCertificate, chainCert.Pkcs12Attributes.ToDictionary(x => x.Key, x => x.Value)));
#pragma warning restore CS0612
                }
            }
            else
            {
                // Without a private key only the primary certificate is written; chain
                // certificates are not added on this path.
                store.SetCertificateEntry(certificateFriendlyName, primaryCertificateEntry);
            }

            using (var stream = new MemoryStream())
            {
                // A null password reaches Save as a null char array; SecureRandom supplies the
                // randomness for the store's salts.
                store.Save(stream, password?.ToCharArray(), new SecureRandom());
                return stream.ToArray();
            }
        }

        static string GetCertificateFriendlyName(Octopus.Core.Model.Certificate certificate)
        {
            var certifiedData = certificate.ParseCertificateData();

            // This is the OID output by openssl for the "friendly name" of a certificate
            // openssl pkcs12 -nokeys -in $FILENAME
            var friendlyNameOid = new DerObjectIdentifier("1.2.840.113549.1.9.20");
            // Only a string-valued friendly-name attribute is used; an attribute of any other
            // ASN.1 type falls through to the model's Name.
            if (certifiedData.X509Certificate.Pkcs12Attributes.TryGetValue(friendlyNameOid, out var attr))
                if (attr is DerStringBase dsb)
                    return dsb.GetString();

            // Set friendly name if there isn't one there already
            return certificate.Name;
        }

        static byte[] ExportDer(Octopus.Core.Model.Certificate certificate)
        {
            // DER holds exactly one certificate, so the key and the chain are dropped.
            return certificate.ParseCertificateData().X509Certificate.BouncyCastleCertificate.GetEncoded();
        }

        static string SerializeAsPem(params object[] objects)
        {
            // PemWriter writes straight into sb through the StringWriter, so sb already holds
            // every block when it is read inside the using.
            var sb = new StringBuilder();

            using (var textWriter = new StringWriter(sb))
            {
                var pemWriter = new PemWriter(textWriter);

                foreach (var obj in objects)
                {
                    pemWriter.WriteObject(obj);
                }

                return sb.ToString();
            }
        }
    }
}
