/*
 * Parses a password-protected certificate once, in the constructor, from base64 data. It then
 * exposes the format, the certificate, its chain, the private key and expiry checks from that one
 * parse result. Format is the only property JSON serialization writes, since every other property
 * is marked to be ignored.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Core.Certificates;
using Octopus.Data.Model;
using Org.BouncyCastle.Asn1.Pkcs;

namespace Octopus.Core.Model.Certificates
{
    public class CertificatedData
    {
        private readonly CertificateParseResult parsedCertificate;

        public CertificatedData(SensitiveString certificateData, SensitiveString password)
        {
            // Convert.FromBase64String throws a FormatException on text that is not valid base64,
            // so bad data fails at construction.
            parsedCertificate = CertificateParser.ParseCertificate(Convert.FromBase64String(certificateData.Value), password);
        }

        public CertificateFormat CertificateDataFormat => parsedCertificate.Format;
        
        [JsonIgnore]
        public X509CertificateMetadata X509Certificate => parsedCertificate.Certificate;
        
        [JsonIgnore]
        public IList<X509CertificateMetadata> X509CertificateChain => parsedCertificate.CertificateChain;
        
        [JsonIgnore]
        internal PrivateKeyMetadata PrivateKey => parsedCertificate.PrivateKey;

        [JsonIgnore]
        internal byte[] PrivateKeyBytes => PrivateKey?.Key.GetEncoded();

        [JsonIgnore]
        public bool HasPrivateKey => parsedCertificate.HasPrivateKey;

        [JsonIgnore]
        public bool IsExpired => parsedCertificate.Certificate.NotAfter <= DateTime.UtcNow;
    }
}
