/*
 * Creates a self-signed ECDSA certificate for a certificate resource and returns it as PKCS#12
 * bytes, with the subject common name stripped of unwanted characters first.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Extensions;

namespace Octopus.Core.Features.Certificates
{
    public class CertificateBuilder
    {
        public byte[] CreateCert(CertificateResource certResource, string? curve = null)
        {
            // Only the exact strings nistP256 and nistP521 select those curves; null or any other
            // value falls back to P-384.
            ECCurve eccurve = curve switch
            {
                "nistP256" => ECCurve.NamedCurves.nistP256,
                "nistP521" => ECCurve.NamedCurves.nistP521,
                _ => ECCurve.NamedCurves.nistP384
            };
            var key = ECDsa.Create(eccurve);
            var request = new CertificateRequest($"CN={SanitizeName(certResource.SubjectCommonName)}", key, HashAlgorithmName.SHA256);
            var cert = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(100));
            return cert.Export(X509ContentType.Pkcs12, certResource.Password?.NewValue.NullIfNullOrEmpty());
        }

        public string SanitizeName(string name)
        {
            // Removes every character outside printable ASCII (space to tilde), plus +, ", ; and
            // comma, which would change the CN= name; e.g. "a,b+c" becomes "abc".
            return Regex.Replace(name, @"[^ -~]|[+\"";,]", string.Empty);
        }
    }
}
