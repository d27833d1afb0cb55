/*
 * Holds the outcome of parsing a certificate: the leaf certificate's metadata, the format it was
 * read in, an optional private key and any chain certificates. The shorter constructors pass null
 * for the missing key or chain on to the full constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Certificates;

namespace Octopus.Core.Certificates
{
    public class CertificateParseResult
    {
        public CertificateParseResult(X509CertificateMetadata certificate, CertificateFormat format) : this(certificate, format, null)
        { }

        public CertificateParseResult(X509CertificateMetadata certificate, CertificateFormat format, PrivateKeyMetadata? privateKey) : this(certificate, format, privateKey, null)
        { }

        public CertificateParseResult(X509CertificateMetadata certificate, CertificateFormat format, PrivateKeyMetadata? privateKey, IEnumerable<X509CertificateMetadata>? certificateChain)
        {
            Certificate = certificate;
            Format = format;
            PrivateKey = privateKey;
            // A null chain becomes an empty list, so callers can enumerate CertificateChain
            // without a null check; a given sequence is materialized once with ToList.
            CertificateChain = certificateChain?.ToList() ?? new();
        }

        public X509CertificateMetadata Certificate { get; }
        public CertificateFormat Format { get; }
        public PrivateKeyMetadata? PrivateKey { get; }
        public IList<X509CertificateMetadata> CertificateChain { get; }
        /// <summary>
        /// True only when a private key was passed to a constructor.
        /// </summary>
        public bool HasPrivateKey => PrivateKey != null;
    }
}
