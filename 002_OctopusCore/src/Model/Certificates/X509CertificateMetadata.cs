/*
 * Holds the metadata shapes produced when certificate data is inspected: an invalid marker with an
 * error message, private key details, and a valid result made of a root certificate plus a chain.
 * X509CertificateMetadata wraps a BouncyCastle certificate and derives the thumbprint, serial
 * number, distinguished names and subject alternative names from it. ValidCertificateMetadata
 * copies those values into JSON-friendly Certificate snapshots. X500DistinguishedName wraps a
 * BouncyCastle name that may be null and is stored in JSON as a single string through its
 * converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Octopus.Core.Certificates;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.Cloning;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace Octopus.Core.Model.Certificates
{
    /// <summary>
    /// Result used when certificate data could not be read; only the message describes what went
    /// wrong.
    /// </summary>
    public class InvalidCertificateMetadata : ICertificateMetadata
    {
        public InvalidCertificateMetadata(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public CertificateMetadataType Type => CertificateMetadataType.Invalid;
        public string ErrorMessage { get; }

        public ICertificateMetadata DeepClone()
        {
            // Messages are strings (immutable) so we can just return this.
            return this;
        }
    }

    /// <summary>
    /// A null attribute dictionary is replaced with an empty one, so Pkcs12Attributes is never
    /// null.
    /// </summary>
    public class PrivateKeyMetadata : IHavePkcs12Attributes
    {
        public PrivateKeyMetadata(Asn1Object key) : this(key, null)
        {
        }

        public PrivateKeyMetadata(Asn1Object key, IDictionary<DerObjectIdentifier, Asn1Encodable> pkcs12Attributes)
        {
            Key = key;
            Pkcs12Attributes = pkcs12Attributes ?? new Dictionary<DerObjectIdentifier, Asn1Encodable>();
        }

        public Asn1Object Key { get; }
        public IDictionary<DerObjectIdentifier, Asn1Encodable> Pkcs12Attributes { get; }
    }

    /// <summary>
    /// Successful inspection result: a root certificate snapshot, the snapshots of its chain, the
    /// data format and whether a private key was present.
    /// </summary>
    public class ValidCertificateMetadata : ICertificateMetadata
    {
        /// <summary>
        /// A plain snapshot of an X509CertificateMetadata that can be serialized without the
        /// BouncyCastle object behind it.
        /// </summary>
        public class Certificate : IDeepCloneable<Certificate>
        {
            /// <summary>
            /// Used by JSON deserialization. It starts SubjectAlternativeNames as an empty array,
            /// so it is not null when the JSON omits it.
            /// </summary>
            [JsonConstructorAttribute]
            public Certificate()
            {
                SubjectAlternativeNames = Array.Empty<string>();
            }

            /// <summary>
            /// Copies the derived values once. The alternative names are materialized into an array
            /// here, so later reads do not parse the certificate again.
            /// </summary>
            public Certificate(X509CertificateMetadata certificateMetadata)
            {
                Version = certificateMetadata.Version;
                SerialNumber = certificateMetadata.SerialNumber;
                SignatureAlgorithmName = certificateMetadata.SignatureAlgorithmName;
                SubjectAlternativeNames = certificateMetadata.GetSubjectAlternativeNames().ToArray();
                NotBefore = certificateMetadata.NotBefore;
                NotAfter = certificateMetadata.NotAfter;
                SubjectName = certificateMetadata.SubjectName;
                IssuerName = certificateMetadata.IssuerName;
                Thumbprint = certificateMetadata.Thumbprint;
            }

            public int Version { get; private set; }
            public string SerialNumber { get; private set; }
            public string SignatureAlgorithmName { get; private set; }
            public DateTimeOffset NotBefore { get; private set; }
            public DateTimeOffset NotAfter { get; private set; }
            /// <summary>
            /// Computed against the current UTC time on every read, so a stored snapshot can become
            /// expired without changing. A NotAfter exactly equal to now counts as expired.
            /// </summary>
            [JsonIgnore]
            public bool IsExpired => NotAfter <= DateTimeOffset.UtcNow;
            public X500DistinguishedName SubjectName { get; private set; }
            public X500DistinguishedName IssuerName { get; private set; }
            /// <summary>
            /// True when the issuer and subject names are equivalent, including when both wrap no
            /// name.
            /// </summary>
            [JsonIgnore]
            public bool SelfSigned => IssuerName.Equivalent(SubjectName);
            public string Thumbprint { get; private set; }
            public string[] SubjectAlternativeNames { get; private set; }

            public Certificate DeepClone()
            {
                return new Certificate
                {
                    Version = Version,
                    SerialNumber = SerialNumber,
                    SignatureAlgorithmName = SignatureAlgorithmName,
                    NotBefore = NotBefore,
                    NotAfter = NotAfter,
                    SubjectName = SubjectName,
                    IssuerName = IssuerName,
                    Thumbprint = Thumbprint,
                    SubjectAlternativeNames = SubjectAlternativeNames
                };
            }
        }

        public CertificateFormat CertificateDataFormat { get; private set; } = CertificateFormat.Unknown;

        /// <summary>
        /// Used only by DeepClone. It clones the root and each chain entry into new Certificate
        /// objects and copies the format and private-key flag.
        /// </summary>
        private ValidCertificateMetadata(ValidCertificateMetadata source)
        {
            CertificateDataFormat = source.CertificateDataFormat;
            HasPrivateKey = source.HasPrivateKey;
            RootCertificate = source.RootCertificate.DeepClone();
            CertificateChain = source.CertificateChain.Select(c => c.DeepClone()).ToArray();
        }

        /// <summary>
        /// Used by JSON deserialization. It starts with an empty chain; RootCertificate stays unset
        /// until the JSON supplies it.
        /// </summary>
        [JsonConstructor]
        public ValidCertificateMetadata()
        {
            CertificateChain = Array.Empty<Certificate>();
        }

        /// <summary>
        /// This overload leaves CertificateDataFormat as Unknown and HasPrivateKey as false. Only
        /// the CertificatedData overload below sets them.
        /// </summary>
        public ValidCertificateMetadata(X509CertificateMetadata certificateMetadata, IEnumerable<X509CertificateMetadata> certificateChain)
        {
            RootCertificate = new Certificate(certificateMetadata);
            CertificateChain = certificateChain.Select(c => new Certificate(c)).ToArray();
        }

        /// <summary>
        /// Chains to the overload above for the root and chain, then adds the format and
        /// private-key flag from the same source.
        /// </summary>
        public ValidCertificateMetadata(CertificatedData certificateData) : this(certificateData.X509Certificate, certificateData.X509CertificateChain)
        {
            CertificateDataFormat = certificateData.CertificateDataFormat;
            HasPrivateKey = certificateData.HasPrivateKey;
        }

        public CertificateMetadataType Type => CertificateMetadataType.Valid;

        public bool HasPrivateKey { get; private set; }
        public Certificate RootCertificate { get; private set; }
        public Certificate[] CertificateChain { get; private set; }

        public ICertificateMetadata DeepClone()
        {
            return new ValidCertificateMetadata(this);
        }
    }

    /// <summary>
    /// The converter attribute makes this type read and write as a single distinguished-name
    /// string.
    /// </summary>
    [JsonConverter(typeof(X500DistinguishedNameJsonConverter))]
    public class X500DistinguishedName
    {
        /// <summary>
        /// May be null. The JSON converter creates one with null for a blank string, and each
        /// member below handles that case.
        /// </summary>
        private readonly X509Name distinguishedName;

        internal X500DistinguishedName(X509Name distinguishedName)
        {
            this.distinguishedName = distinguishedName;
        }

        /// <summary>
        /// Both give the first value for their attribute, or null when the name is null or has no
        /// such attribute.
        /// </summary>
        public string CommonName => distinguishedName?.GetValueList(X509Name.CN).Cast<string>().FirstOrDefault();
        public string Organization => distinguishedName?.GetValueList(X509Name.O).Cast<string>().FirstOrDefault();

        public override string ToString()
        {
            // Renders in the order stored, with BouncyCastle's default attribute symbols. A null
            // name renders as an empty string.
            return distinguishedName?.ToString(false, X509Name.DefaultSymbols) ?? "";
        }

        /// <summary>
        /// Tests whether two DistinguishedNames are equivalent.
        /// </summary>
        public bool Equivalent(X500DistinguishedName other)
        {
            // Two absent names count as equivalent, and an absent name never matches a present
            // one. Otherwise BouncyCastle's own equivalence check decides.
            if (distinguishedName == null && other.distinguishedName == null)
            {
                return true;
            }

            if (distinguishedName == null || other.distinguishedName == null)
            {
                return false;
            }

            return distinguishedName.Equivalent(other.distinguishedName);
        }
    }

    public class X500DistinguishedNameJsonConverter : JsonConverter<X500DistinguishedName>
    {
        public override void WriteJson(JsonWriter writer, X500DistinguishedName value, JsonSerializer serializer)
        {
            // A name wrapping null is written as an empty string, which ReadJson turns back into a
            // name wrapping null.
            writer.WriteValue(value.ToString());
        }

        public override X500DistinguishedName ReadJson(JsonReader reader, Type objectType, X500DistinguishedName existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var distinguishedName = (string)reader.Value;
            // Blank or whitespace-only strings produce a wrapper around null instead of parsing
            // into an empty X509Name.
            return new X500DistinguishedName(string.IsNullOrWhiteSpace(distinguishedName) ? null : new X509Name(distinguishedName));
        }
    }

    /// <summary>
    /// Wraps a parsed BouncyCastle certificate. NotBefore, NotAfter, the thumbprint and both names
    /// are computed once in the constructor, while Version, SerialNumber and SignatureAlgorithmName
    /// read the wrapped certificate on each access.
    /// </summary>
    public class X509CertificateMetadata : IHavePkcs12Attributes
    {
        internal X509CertificateMetadata(X509Certificate certificate) : this(certificate, null)
        {
        }

        internal X509CertificateMetadata(X509Certificate certificate, IDictionary<DerObjectIdentifier, Asn1Encodable> pkcs12Attributes)
        {
            BouncyCastleCertificate = certificate;
            NotBefore = certificate.NotBefore;
            NotAfter = certificate.NotAfter;
            Thumbprint = CalculateThumbprint(certificate);
            // A null attribute dictionary becomes an empty one, as in PrivateKeyMetadata.
            Pkcs12Attributes = pkcs12Attributes ?? new Dictionary<DerObjectIdentifier, Asn1Encodable>();

            // SubjectDN and IssuerDN can print out a struct from the constructor as a string and the X500DistinguishedName class expects something different.
            // It needs to come in the format of EMAILADDRESS=..., CN=..., OU=..., O=..., L=..., ST=..., C=...
            // Internally it reports a BERSequence as a string rather than the individual DistinguishedName/value pairs.
            // If this is the case we construct a new name from the individual object identifiers ignoring the latter rather than duplicating the work.
            SubjectName = new X500DistinguishedName(certificate.SubjectDN.ToString().IsNullOrEmpty()
                ? certificate.SubjectDN
                : new X509Name(true, certificate.SubjectDN.ToString()));
            // The issuer goes through the same rebuild as the subject, so SelfSigned compares two
            // names built the same way.
            IssuerName = new X500DistinguishedName(certificate.IssuerDN.ToString().IsNullOrEmpty()
                ? certificate.IssuerDN
                : new X509Name(true, certificate.IssuerDN.ToString()));
        }

        public IDictionary<DerObjectIdentifier, Asn1Encodable> Pkcs12Attributes { get; }

        public DateTimeOffset NotBefore { get; }
        public DateTimeOffset NotAfter { get; }
        public X500DistinguishedName SubjectName { get; }
        public X500DistinguishedName IssuerName { get; }
        public bool SelfSigned => IssuerName.Equivalent(SubjectName);
        public string Thumbprint { get; }

        public int Version => BouncyCastleCertificate.Version;
        /// <summary>
        /// Hex of the serial number's byte form, in upper case, so the result always has an even
        /// number of characters.
        /// </summary>
        public string SerialNumber => Hex.ToHexString(BouncyCastleCertificate.SerialNumber.ToByteArray()).ToUpperInvariant();
        public string SignatureAlgorithmName => BouncyCastleCertificate.SigAlgName;

        internal X509Certificate BouncyCastleCertificate { get; }

        /// <summary>
        /// SHA-1 digest of the certificate's DER encoding as upper-case hex. The 20-byte digest
        /// yields a 40-character thumbprint.
        /// </summary>
        private static string CalculateThumbprint(X509Certificate certificate)
        {
            var encodedCert = certificate.GetEncoded();
            var certDigest = DigestUtilities.CalculateDigest("SHA1", encodedCert);
            return Encoding.ASCII.GetString(Hex.Encode(certDigest)).ToUpperInvariant();
        }

        /// <summary>
        /// Each entry BouncyCastle returns is a list whose first item is the name type and whose
        /// second is the value. Entries with fewer than two items are skipped, and a certificate
        /// without the extension yields an empty list.
        /// </summary>
        public IList<string> GetSubjectAlternativeNames()
        {
            var results = new List<string>();
            var values = BouncyCastleCertificate.GetSubjectAlternativeNames();
            if (values != null)
            {
                foreach (IList<object> value in values)
                {
                    if (value is System.Collections.IList list && list.Count >= 2)
                    {
                        var type = (int)list[0];
                        string altName;
                        // A byte value holds an encoded other-name. It is decoded to its object
                        // identifier and inner value, and becomes "oid::value".
                        if (list[1] is byte[])
                        {
                            // From the .NET Reference Source 'OtherName'
                            // ObjectIdentifier    OID,
                            // object              Value
                            var inputStream = new Asn1InputStream((byte[])list[1]);
                            var otherName = Asn1Sequence.GetInstance(GeneralName.GetInstance(inputStream.ReadObject()).Name);
                            var oid = DerObjectIdentifier.GetInstance(otherName[0]);
                            var value0 = otherName[1];

                            // Takes the text after a tag such as "[CONTEXT 0]" up to the next
                            // bracket. For example, "[CONTEXT 0]svc-agent" gives "svc-agent". When
                            // nothing matches, the inner value's full string form is used.
                            string pattern = @"\[CONTEXT\s+\d+\]([^[\]]+)";
                            var match = Regex.Match(value0.ToString(), pattern);

                            string extractedValue = string.Empty;
                            if (match.Success)
                            {
                                extractedValue = match.Groups[1].Value;
                            }

                            var value2 = string.IsNullOrEmpty(extractedValue) ? value0.ToString() : extractedValue;
                            altName = $"{oid.Id}::{value2 ?? value0.ToString()}";
                        }
                        else
                        {
                            altName = (string)list[1];
                        }

                        // The type number selects the prefix: 2 gives "DNS Name=", 7 gives "IP=",
                        // 1 gives "Email=", and any other type is added without a prefix. For
                        // example, an entry of 2 and "build-agent" becomes "DNS Name=build-agent".
                        switch (type)
                        {
                            case 2:
                                results.Add("DNS Name=" + altName);
                                break;
                            case 7:
                                results.Add("IP=" + altName);
                                break;
                            case 1:
                                results.Add("Email=" + altName);
                                break;
                            default:
                                results.Add(altName);
                                break;
                        }
                    }
                }
            }

            return results;
        }
    }
}
