/*
 * Returns the single configuration section looked up by a GetConfigurationSectionRequest.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts;

[MessageContract]
public class GetConfigurationSectionResponse
{
    /// <summary>
    /// Leaves Resource null, failing Required until it is set.
    /// </summary>
    protected GetConfigurationSectionResponse()
    {
    }

    public GetConfigurationSectionResponse(ConfigurationSection resource)
    {
        Resource = resource;
    }

    [Required]
    public ConfigurationSection Resource { get; set; }
}
