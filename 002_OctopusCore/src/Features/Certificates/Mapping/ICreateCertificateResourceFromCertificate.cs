/*
 * Maps a certificate model to its API resource.
 */
using Octopus.Core.Model;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Certificates.Mapping
{
    public interface ICreateCertificateResourceFromCertificate
    {
        CertificateResource Create(Certificate source);
    }
}
