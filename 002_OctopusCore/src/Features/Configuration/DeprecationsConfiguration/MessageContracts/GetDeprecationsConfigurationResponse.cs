/*
 * Response wrapping the deprecations configuration resource that the get handler returns. Through
 * the protected empty constructor, the Required property stays null until it is set.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.DeprecationsConfiguration.MessageContracts;

[MessageContract]
public class GetDeprecationsConfigurationResponse
{
    protected GetDeprecationsConfigurationResponse() { }

    public GetDeprecationsConfigurationResponse(DeprecationsConfigurationResource deprecationsConfigurationResource)
    {
        DeprecationsConfigurationResource = deprecationsConfigurationResource;
    }

    [Required]
    public DeprecationsConfigurationResource DeprecationsConfigurationResource { get; set; } = null!;
}
