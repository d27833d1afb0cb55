/*
 * Returns a section's values typed as object, so the contract itself fixes no shape for them.
 */
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Configuration.MessageContracts;

[MessageContract]
public class GetConfigurationSectionValuesResponse
{
    /// <summary>
    /// Leaves Resource null until it is set.
    /// </summary>
    protected GetConfigurationSectionValuesResponse()
    {
    }

    public GetConfigurationSectionValuesResponse(object resource)
    {
        Resource = resource;
    }

    [Required]
    public object Resource { get; set; }
}
