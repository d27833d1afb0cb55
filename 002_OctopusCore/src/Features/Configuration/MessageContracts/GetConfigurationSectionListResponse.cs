/*
 * Carries the collection of configuration sections returned for a list request.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts;

[MessageContract]
public class GetConfigurationSectionListResponse
{
    /// <summary>
    /// Leaves Resource null, which fails its Required check until it is set.
    /// </summary>
    protected GetConfigurationSectionListResponse()
    {
    }

    public GetConfigurationSectionListResponse(ResourceCollection<ConfigurationSection> resource)
    {
        Resource = resource;
    }

    [Required]
    public ResourceCollection<ConfigurationSection> Resource { get; set; }
}
