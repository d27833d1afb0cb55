/*
 * Certificate formats, each tagged with its file extension except Unknown.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.Certificates
{
    public enum CertificateFormat
    {
        [FileExtension(".pfx")]
        Pkcs12,
        [FileExtension(".cer")]
        Der,
        [FileExtension(".pem")]
        Pem,
        Unknown
    }
}
