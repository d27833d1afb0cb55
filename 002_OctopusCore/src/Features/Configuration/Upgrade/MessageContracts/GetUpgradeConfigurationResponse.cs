/*
 * Wraps the upgrade configuration resource sent back to callers. The protected constructor serves
 * deserialisation, and the public one sets Resource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Upgrade.MessageContracts;

[MessageContract]
public class GetUpgradeConfigurationResponse
{
    /// <summary>
    /// This is required for deserialisation.
    /// </summary>
    protected GetUpgradeConfigurationResponse()
    {
    }

    public GetUpgradeConfigurationResponse(UpgradeConfigurationResource resource)
    {
        Resource = resource;
    }

    /// <summary>
    /// Required marks Resource as mandatory for DataAnnotations validation.
    /// </summary>
    [Required]
    public UpgradeConfigurationResource Resource { get; set; }
}
