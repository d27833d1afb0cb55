/*
 * Response holding the global certificate configuration resource. Through the protected empty
 * constructor, Resource stays null until it is assigned.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Configuration.Certificates;

namespace Octopus.Core.Features.Configuration.Certificates.MessageContracts;

[MessageContract]
public class GetGlobalCertificateResponse
{
    public GetGlobalCertificateResponse(CertificateConfigurationResource resource)
    {
        Resource = resource;
    }

    protected GetGlobalCertificateResponse()
    {
    }

    [Required]
    public CertificateConfigurationResource Resource { get; set; } = null!;
}
