/*
 * Reads raw certificate bytes into a CertificateParseResult holding a primary certificate, an
 * optional private key and any chain certificates. ParseCertificate rejects empty input, calls
 * DetermineFormat to sniff the bytes, then hands them to the PKCS#12, DER or PEM reader. The
 * PKCS#12 and PEM readers make the first certificate found the primary one and the rest the chain,
 * while the DER reader yields a single certificate. The SensitiveString password is unwrapped only
 * inside the PKCS#12 and PEM readers, where null is treated as an empty password.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Octopus.Data.Model;
using Octopus.Core.Model.Certificates;

namespace Octopus.Core.Certificates
{
    public static class CertificateParser
    {
        public static CertificateParseResult ParseCertificate(byte[] rawCert, SensitiveString password)
        {
            if (rawCert == null || rawCert.Length == 0)
            {
                throw new ArgumentException("Certificate cannot be null or empty", nameof(rawCert));
            }

            var format = DetermineFormat(rawCert);

            switch (format)
            {
                case CertificateFormat.Pkcs12:
                    return ReadPfx(rawCert, password);

                case CertificateFormat.Der:
                    return ReadDer(rawCert);

                case CertificateFormat.Pem:
                    return ReadPem(rawCert, password);

                default:
                    throw new ArgumentOutOfRangeException($"Unexpected certificate format: {format}");
            }
        }

        public static CertificateFormat DetermineFormat(byte[] rawCert)
        {
            // The text header check runs first; only input whose first line lacks -----BEGIN
            // reaches GetCertContentType.
            if (LooksLikePemFile(rawCert))
            {
                return CertificateFormat.Pem;
            }

            try
            {
                var contentType = X509Certificate2.GetCertContentType(rawCert);
                switch (contentType)
                {
                    case X509ContentType.Cert:
                        // For Single certificates, DER files begin with 0x30,
                        // PEM files begin with '-'
                        if (rawCert[0] == 0x30)
                        {
                            return CertificateFormat.Der;
                        }
                        return CertificateFormat.Pem;
                    case X509ContentType.Pfx:
                        return CertificateFormat.Pkcs12;
                    default:
                        // This exception is caught just below, like any other failure in the try
                        // block, so every failure surfaces with the generic message and the
                        // original as the inner exception.
                        throw new Exception($"Unhandled certificate type: {contentType}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Could not determine certificate format.", ex);
            }
        }

        /// <summary>
        /// Supplies the password to PemReader when it meets an encrypted PEM key; the constructor
        /// throws on null, so callers pass an empty string instead.
        /// </summary>
        class Password : IPasswordFinder
        {
            readonly char[] password;

            public Password(string password)
            {
                if (password == null)
                    throw new ArgumentNullException(nameof(password));

                this.password = password.ToCharArray();
            }

            public char[] GetPassword()
            {
                return password;
            }
        }

        static CertificateParseResult ReadPfx(byte[] rawCert, SensitiveString password)
        {
            Pkcs12Store loadedPkcs12Store;

            using (var stream = new MemoryStream(rawCert, false))
            {
                loadedPkcs12Store = new Pkcs12StoreBuilder().Build();
                // This sets a process-wide environment variable before Load, so a password given
                // for a PKCS#12 file that has none is ignored; the setting lasts for the whole
                // process, not just this call.
                Environment.SetEnvironmentVariable("Org.BouncyCastle.Pkcs12.IgnoreUselessPassword", bool.TrueString);
                    // per http://bouncycastle.org/csharpdocs/html/T_Org_BouncyCastle_Pkcs_Pkcs12Store.htm
                loadedPkcs12Store.Load(stream, password?.Value?.ToCharArray() ?? new char[0]);
            }

            // Count is the number of aliases, so zero leaves no certificate to return.
            if (loadedPkcs12Store.Count < 1)
            {
                throw new Exception("No certificates were found in file");
            }

            var aliases = loadedPkcs12Store.Aliases.Cast<string>().ToList();

            // Find the first alias that has a private key, which should be the primary cert
            var primaryAlias = aliases.FirstOrDefault(alias => loadedPkcs12Store.IsKeyEntry(alias));
            AsymmetricKeyEntry primaryKey = null;
            IList<X509CertificateEntry> orderedCertificateChain;
            // The chain from GetCertificateChain starts with the key entry's own certificate, so
            // the First call below gets the certificate matching the key. With no key entry, only
            // the first alias's certificate is kept and any other certificates in the file are
            // dropped.
            if (primaryAlias != null)
            {
                orderedCertificateChain = loadedPkcs12Store.GetCertificateChain(primaryAlias);

                primaryKey = loadedPkcs12Store.GetKey(primaryAlias);
            }
            else
            {
                orderedCertificateChain = new[] { loadedPkcs12Store.GetCertificate(aliases.First()) };
            }

            // Bag attributes such as the friendly name are copied with each certificate, which
            // lets CertificateExporter write them back out.
            var loadedCertificates = orderedCertificateChain.Select(x => new X509CertificateMetadata(x.Certificate, GetPkcs12Attributes(x))).ToList();

            // The key is re-encoded as a PKCS#8 PrivateKeyInfo, as in the PEM reader. Skip(1)
            // yields an empty chain when only one certificate was loaded.
            return new CertificateParseResult(loadedCertificates.First(),
                CertificateFormat.Pkcs12,
                primaryKey == null ? null : new PrivateKeyMetadata(PrivateKeyInfoFactory.CreatePrivateKeyInfo(primaryKey.Key).ToAsn1Object(), GetPkcs12Attributes(primaryKey)),
                loadedCertificates.Skip(1));
        }

        static CertificateParseResult ReadDer(byte[] rawCert)
        {
            using var asn1Stream = new MemoryStream(rawCert);
            Asn1Sequence asn1Seq;
            using (var asn1 = new Asn1InputStream(asn1Stream))
            {
                // The cast expects the top-level object to be a sequence; any other input throws
                // InvalidCastException here.
                asn1Seq = (Asn1Sequence)asn1.ReadObject();
            }

            // If the certificate is a chain certificate... live with it
            if (asn1Seq.Count > 1 && asn1Seq[0] is DerObjectIdentifier && ((DerObjectIdentifier)asn1Seq[0]).Equals(PkcsObjectIdentifiers.SignedData))
            {
                // A PKCS#7 SignedData wrapper is a sequence of its OID and an explicitly tagged
                // content. The first certificate sequence inside it is used, and any others are
                // ignored.
                asn1Seq = SignedData.GetInstance(Asn1Sequence.GetInstance((Asn1TaggedObject)asn1Seq[1], true)).Certificates.ToArray().Where(x => x is Asn1Sequence).Cast<Asn1Sequence>().First();
            }

            // DER results carry no private key and no chain.
            return new CertificateParseResult(new X509CertificateMetadata(new Org.BouncyCastle.X509.X509Certificate(X509CertificateStructure.GetInstance(asn1Seq))), CertificateFormat.Der);
        }

        static CertificateParseResult ReadPem(byte[] rawCert, SensitiveString password)
        {
            using var stream = new MemoryStream(rawCert, false);
            using var streamReader = new StreamReader(stream);
            // A null password becomes an empty string because Password rejects null.
            var reader = new PemReader(streamReader, new Password(password?.Value ?? string.Empty));

            object obj;
            var loadedCertificates = new List<Org.BouncyCastle.X509.X509Certificate>();
            Asn1Object key = null;
            // Objects that are neither certificates nor keys are skipped, and when several keys
            // appear the last one read wins. A bare private key and a key pair both reduce to the
            // private part in PKCS#8 form.
            while ((obj = reader.ReadObject()) != null)
            {
                if (obj is Org.BouncyCastle.X509.X509Certificate cert)
                {
                    loadedCertificates.Add(cert);
                }
                else if (obj is AsymmetricKeyParameter privateKey)
                {
                    key = PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey).ToAsn1Object();
                }
                else if (obj is AsymmetricCipherKeyPair keyPair)
                {
                    key = PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private).ToAsn1Object();
                }
            }

            // The two checks split the failures into nothing recognised at all and a key with no
            // certificate, so the caller gets a specific message for each.
            if (!loadedCertificates.Any() && key == null)
            {
                throw new Exception("Could not parse certificate file");
            }

            if (!loadedCertificates.Any() && key != null)
            {
                throw new Exception("PEM file must contain a certificate");
            }

            // The first certificate in file order is primary, so a file listing leaf, intermediate
            // and root gives a chain of intermediate then root. Unlike PKCS#12 input, PEM metadata
            // carries no bag attributes.
            return new CertificateParseResult(new X509CertificateMetadata(loadedCertificates.First()),
                CertificateFormat.Pem,
                key != null ? new PrivateKeyMetadata(key) : null,
                loadedCertificates.Select(x => new X509CertificateMetadata(x)).Skip(1));
        }

        static bool LooksLikePemFile(byte[] rawCert)
        {
            try
            {
                using var stream = new MemoryStream(rawCert, false);
                using var streamReader = new StreamReader(stream);
                var firstLine = streamReader.ReadLine();
                // Only the first line is checked, with an ordinal comparison. Blank lines or any
                // text before the header make this return false, as does binary input that fails
                // the prefix test or a decoding error caught below.
                if (!string.IsNullOrEmpty(firstLine) && CultureInfo.InvariantCulture.CompareInfo.IsPrefix(firstLine, "-----BEGIN ", CompareOptions.Ordinal))
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        static IDictionary<DerObjectIdentifier, Asn1Encodable> GetPkcs12Attributes(Pkcs12Entry pkcs12Entry)
        {
            var dictionary = new Dictionary<DerObjectIdentifier, Asn1Encodable>();
            // Entries without bag attributes yield an empty dictionary rather than null, so
            // callers can enumerate the result without a null check.
            if (pkcs12Entry.BagAttributeKeys == null)
            {
                return dictionary;
            }

            foreach (DerObjectIdentifier key in pkcs12Entry.BagAttributeKeys)
            {
                dictionary[key] = pkcs12Entry[key];
            }

            return dictionary;
        }
    }
}
