/*
 * Adapts certificate parsing for upgrade scripts. Parse hands the raw bytes and password to
 * CertificateParser and repackages the result as a format name, a private-key flag and
 * BouncyCastle certificates for the leaf and the chain. The other two methods wrap a BouncyCastle
 * certificate in X509CertificateMetadata to read its thumbprint or its subject alternative names.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Certificates;
using Octopus.Data.Model;
using Octopus.Upgraders;
using Org.BouncyCastle.X509;

namespace Octopus.Core.Certificates
{
    public class UpgradeScriptCertificateParser : IUpgradeScriptCertificateParser
    {
        public UpgradeScriptCertificateParseResult Parse(byte[] rawCert, string password)
        {
            var parseResult = CertificateParser.ParseCertificate(rawCert, password.ToSensitiveString());

            return new UpgradeScriptCertificateParseResult(
                parseResult.Format.ToString(),
                parseResult.HasPrivateKey,
                parseResult.Certificate.BouncyCastleCertificate,
                parseResult.CertificateChain.Select(c => c.BouncyCastleCertificate)
            );
        }

        public string CalculateThumbprint(X509Certificate certificate)
        {
            // A new metadata wrapper is built on every call, and nothing is cached between calls.
            var metadata = new X509CertificateMetadata(certificate);
            return metadata.Thumbprint;
        }

        public IEnumerable<string> GetSubjectAlternativeNames(X509Certificate certificate)
        {
            var metadata = new X509CertificateMetadata(certificate);
            return metadata.GetSubjectAlternativeNames();
        }
    }
}
