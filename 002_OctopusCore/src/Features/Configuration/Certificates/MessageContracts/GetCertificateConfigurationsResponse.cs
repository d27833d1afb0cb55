/*
 * Response wrapping a collection of certificate configuration resources. Through the protected
 * parameterless constructor, Resources stays null until it is set, even though it is marked
 * Required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Configuration.Certificates;

namespace Octopus.Core.Features.Configuration.Certificates.MessageContracts;

[MessageContract]
public class GetCertificateConfigurationsResponse
{
    public GetCertificateConfigurationsResponse(ResourceCollection<CertificateConfigurationResource> resources)
    {
        this.Resources = resources;
    }

    protected GetCertificateConfigurationsResponse()
    {
    }

    [Required]
    public ResourceCollection<CertificateConfigurationResource> Resources { get; set; } = null!;
}
