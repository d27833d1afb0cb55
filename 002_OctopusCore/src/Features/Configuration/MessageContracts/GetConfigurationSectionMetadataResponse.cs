/*
 * Returns metadata for one configuration section, held in the Metadata type from the extensibility
 * library.
 */
using CalvaDor.Extensibility.Metadata;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts;

[MessageContract]
public class GetConfigurationSectionMetadataResponse
{
    /// <summary>
    /// Leaves Resource null until it is set.
    /// </summary>
    protected GetConfigurationSectionMetadataResponse()
    {
    }

    public GetConfigurationSectionMetadataResponse(Metadata resource)
    {
        Resource = resource;
    }

    [Required]
    public Metadata Resource { get; set; }
}
