/*
 * Checks a license document's RSA signature over a SHA1 hash of its flattened elements, using the
 * public key from the provider's certificate.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Octopus.Core.Licensing
{
    public class LicenseVerifier : ILicenseVerifier
    {
        readonly ILicenseVerificationCertificateProvider certificateProvider;

        public LicenseVerifier(ILicenseVerificationCertificateProvider certificateProvider)
        {
            this.certificateProvider = certificateProvider;
        }

        public bool VerifySignature(XDocument document)
        {
            if (document.Root == null)
            {
                return false;
            }

            // The signed text is the root's direct child elements in document order, each written
            // as Name:TrimmedValue and joined by "|", so <A> x </A><B>5</B> gives "A:x|B:5".
            // Attributes, the Signature itself included, are left out, and reordering the elements
            // changes the hash.
            var flattened = string.Join("|", document.Root.Elements().Select(x => x.Name + ":" + x.Value.Trim()));
            var sha1 = new SHA1Managed();
            var hashed = sha1.ComputeHash(Encoding.Default.GetBytes(flattened));
            // The cast throws InvalidCastException if the certificate's key is not an
            // RSACryptoServiceProvider.
            var rsaCryptoServiceProvider = (RSACryptoServiceProvider)certificateProvider.GetCertificate().PublicKey.Key;
            // Requires the Signature attribute to exist and hold valid base64;
            // Convert.FromBase64String throws otherwise.
            return rsaCryptoServiceProvider.VerifyHash(hashed, CryptoConfig.MapNameToOID("SHA1"), Convert.FromBase64String(document.Root.Attribute("Signature").Value));
        }
    }
}
