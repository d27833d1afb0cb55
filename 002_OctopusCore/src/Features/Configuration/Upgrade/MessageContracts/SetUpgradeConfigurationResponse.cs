/*
 * Returns the upgrade settings as they stand after a set. The handler builds it from the document
 * it just saved, not from a new read.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration.Upgrade.MessageContracts;

[MessageContract]
public class SetUpgradeConfigurationResponse
{
    /// <summary>
    /// This is required for deserialisation.
    /// </summary>
    protected SetUpgradeConfigurationResponse()
    {
    }

    public SetUpgradeConfigurationResponse(UpgradeConfigurationResource resource)
    {
        Resource = resource;
    }

    [Required]
    public UpgradeConfigurationResource Resource { get; set; }
}
