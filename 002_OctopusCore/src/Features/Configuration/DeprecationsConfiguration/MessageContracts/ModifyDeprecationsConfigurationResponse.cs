/*
 * Response returned after the deprecations configuration is modified, carrying the resource built
 * from the updated document. Through the protected empty constructor, that property stays null
 * until it is set.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.DeprecationsConfiguration.MessageContracts;

[MessageContract]
public class ModifyDeprecationsConfigurationResponse
{
    protected ModifyDeprecationsConfigurationResponse() { }

    public ModifyDeprecationsConfigurationResponse(DeprecationsConfigurationResource deprecationsConfigurationResource)
    {
        DeprecationsConfigurationResource = deprecationsConfigurationResource;
    }

    [Required]
    public DeprecationsConfigurationResource DeprecationsConfigurationResource { get; set; } = null!;
}
