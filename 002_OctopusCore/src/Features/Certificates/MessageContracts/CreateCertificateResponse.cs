/*
 * Message contract returning the certificate resource made by a create certificate command; the
 * public constructor requires that resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class CreateCertificateResponse
{
    protected CreateCertificateResponse() { }
    public CreateCertificateResponse(CertificateResource resource) => Resource = resource;
    [Required] public CertificateResource Resource { get; set; }
}
