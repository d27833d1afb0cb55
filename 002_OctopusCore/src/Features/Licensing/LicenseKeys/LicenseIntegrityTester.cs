/*
 * Checks whether a license XML document still matches the RSA signature stored on its root
 * element. The root's direct child elements are joined into one Name:Value string, which is hashed
 * with SHA1 under several text encodings and checked against the Signature attribute with a
 * certificate's public key. LicenseIsUnmodified tries a built-in certificate, then the optional
 * static override, then a second built-in one, and succeeds on the first match. VerifySignature
 * checks against a certificate the caller supplies. Each instance owns the two built-in
 * certificates and must be disposed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Octopus.Shared.Security.Certificates;

namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class LicenseIntegrityTester : IDisposable
    {
        private readonly XDocument document;

        /// <summary>
        /// Shared by all instances. When set, LicenseIsUnmodified tries it between the default and
        /// fallback certificates, and this class never disposes it.
        /// </summary>
        public static X509Certificate2 TestSigningCertificate { get; internal set; }

        public static readonly string DefaultLicenseSigningCertificatePublicKey = "MIIBKTCB1KADAgECAhAgy0BhqDvwmJRX138VaZ8hKU1NNMqFDQx7UBOSJFVHYGThMpDJGlHLAAUQLj6bvJ8wmYJthJOzOIaHQOVkGuE8FUVsEHOiTncPTsJlMYQkZecyYOQsQOFsAIInRqBBUgBQFRIREq9bxP8uvVEbaOTjHLIIIdixuuhU3a8BRDPUKENPYPQRXlLNxUnn/FJ+JrooxG9BBKzAEosVcTRlJloZtegMsyZ4xP5rdwVNGixm4IGzctDLS2K+jeVXhIZ66cEJp5aTi0k+9TUMTMPKPA4OKRxIAHj3CQLRWMPYI9QCy1jtp+YWBzFGr+EDyMzMzeEg5VPcN/GgybkxCEgF+a2z1Xrhqg8VUMY1zsl7CqSjscc/P5r5ut2AYsigCCPMVD==";

        public static readonly string FallbackTestLicenseSigningCertificatePublicKey = "MIICrTCCAZWgAwIBAgIJAJDJ2Clf6CrfMA0GCSqGSIb3DQNAAoZKUQCzXcPYCmNFVIILOx3usY7uu97ocWNrEEsTTdViZjLuMoE8DYF3YyxIEiTeGlIbKQBiObAhBGgiFSKiVvQPLmZBCXDTQt7nhU0rf19ovUKxpzEwMR6MLTpZLRh1AUKPMMTPI5VGTpZqbjOMIqRWYJH09pH0ABkgDnk8KMNANSCGZfgXJXyIPWl+wo6feR5sLRl6w6WKNwvzVJfeKN58Lete21/Vpql8x2hsr1CLN9xeB/NwFx1Swjx2IzQJSBKnFQEsy/WKstgz2PIp2eF8ubN8UfX3LzPHnxiQICpwothQt1u8dfFLyHbVIup8BcVuSoqgVxsDAEQy4QO/zBUSLs6R/g3DTJ7ebntVWsCe48YRGV5eqkfdqILXmNyk+y+g+nkKqdSzTdVlhunHf8HMwXavSO9TaVrhdGLhkvRuqn98cohPcP5yJPAz1GWQOa+GGUgiXjmWd1mwGFZ9bCNiy/NXMgtCy8dHKWcF2Ajj16dXNwSLUHYcWACCDwFIvufIRRNRSKPYggTRSFjgcSK+DT44hv81jdfwQAaEKHXKRh2S5Uu9jDG6tMHLq5mPIDXWjSmZTmosyYACMQZhraZkVDBt5fsGcp3OBBdlWhT+BJggDajipTYl2s4KVGRNIbb+lS18qKpGUvi3bT1Ncm2I3JtDM6va9NQL4PJIynEZlzlw6/F/f10lY1qqOgN2pF8HmXgnY+Bn3RFRVN7aG12qVaCXeB4TpVzXelHB/+gnoX+EFXVZdhB7m9c3MYiPx5g8Y1UBkU1O9DuG55Q1uuTgQS9BTVyqPBrHzG578whfe1IlRFcwNZEC4n9d7M3s+OzzME6f+aQ/+76SsKjNCXaBhsUGzGAS+rT3f4j=";

        /// <summary>
        /// Both built-in certificates are parsed again for every new instance, so a string that
        /// fails to parse makes construction fail.
        /// </summary>
        private readonly X509Certificate2 defaultSigningCertificate = CertificateEncoder.FromBase64StringPublicKeyOnly(DefaultLicenseSigningCertificatePublicKey);
        private readonly X509Certificate2 fallbackTestSigningCertificate = CertificateEncoder.FromBase64StringPublicKeyOnly(FallbackTestLicenseSigningCertificatePublicKey);

        static readonly Encoding Encoding1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252);
        /// <summary>
        /// Any stops at the first encoding whose hash verifies, so this order affects only how much
        /// work is done, not the result.
        /// </summary>
        static readonly Encoding[] EncodingsToTry = [
            Encoding.Default, Encoding1252, Encoding.ASCII, Encoding.UTF8, Encoding.UTF32
        ];

        public LicenseIntegrityTester(XDocument document)
        {
            this.document = document;
        }

        public bool HasSignature()
        {
            return !string.IsNullOrWhiteSpace(GetSignatureBase64());
        }

        public string GetSignatureBase64()
        {
            return document.Root?.Attribute("Signature")?.Value;
        }

        public string GetSigningPublicKeyBase64()
        {
            return document.Root?.Attribute("PublicKey")?.Value;
        }

        public bool LicenseIsUnmodified()
        {
            // A missing root, a missing attribute or a whitespace-only signature counts as
            // modified, and no certificate is consulted.
            if (!TryHasSignature(out var signature))
                return false;

            // Returns true as soon as any certificate verifies. With TestSigningCertificate null
            // the order is default then fallback; otherwise it is default, test, then fallback.
            if (!VerifyHashes(signature, defaultSigningCertificate))
            {
                if (TestSigningCertificate != null)
                {
                    if (!VerifyHashes(signature, TestSigningCertificate))
                    {
                        return VerifyHashes(signature, fallbackTestSigningCertificate);
                    }
                }
                else
                {
                    return VerifyHashes(signature, fallbackTestSigningCertificate);
                }
            }

            return true;
        }

        bool TryHasSignature([NotNullWhen(true)] out string expectedSignature)
        {
            expectedSignature = document.Root?.Attribute("Signature")?.Value;
            return !string.IsNullOrWhiteSpace(expectedSignature);
        }

        bool VerifyHashes(string expectedSignature, X509Certificate2 signingCertificate)
        {
            // Throws FormatException when the attribute is not valid Base64, rather than returning
            // false.
            var expectedSignatureBytes = Convert.FromBase64String(expectedSignature);

            // Only direct child elements are used, in document order, with values trimmed and
            // attributes ignored; for example <A>x</A><B> y </B> gives "A:x|B:y". Root is non-null
            // here because both callers check TryHasSignature first.
            var elements = string.Join("|", document.Root.Elements().Select(x => $"{x.Name}:{x.Value.Trim()}"));

            return EncodingsToTry.Any(encoding => HashMatches(encoding, elements, expectedSignatureBytes, signingCertificate));
        }

        private static bool HashMatches(
            Encoding encoding,
            string joinedElements,
            byte[] expectedSignatureBytes,
            X509Certificate2 signingCertificate)
        {
            // will be null if an encoding was not found
            if (encoding == null)
            {
                return false;
            }

            using (var sha1 = SHA1.Create())
            {
                // The hash is taken over this encoding's bytes, so a license whose text matches
                // under only one of the encodings still verifies.
                var hash = sha1.ComputeHash(encoding.GetBytes(joinedElements));

                // Checks the SHA1 digest against the signature bytes with PKCS#1 v1.5 padding,
                // using the certificate's RSA public key.
                return signingCertificate.GetRSAPublicKey()
                    .VerifyHash(hash, expectedSignatureBytes, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
        }

        public bool VerifySignature(X509Certificate2 certificate)
        {
            if (!TryHasSignature(out var expectedSignature))
                return false;

            return VerifyHashes(expectedSignature, certificate);
        }

        public void Dispose()
        {
            // Disposes only the two instance certificates. TestSigningCertificate and any
            // certificate passed to VerifySignature are left to their owners.
            defaultSigningCertificate?.Dispose();
            fallbackTestSigningCertificate?.Dispose();
        }
    }
}
