/*
 * Event naming, by id alone, one environment whose name has changed.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class EnvironmentNameChangedEvent : IEvent
{
    protected EnvironmentNameChangedEvent()
    {
    }

    public EnvironmentNameChangedEvent(DeploymentEnvironmentId deploymentEnvironmentId)
    {
        DeploymentEnvironmentId = deploymentEnvironmentId;
    }

    /// <summary>
    /// Get-only, so only the public constructor can set it; an instance made through the protected
    /// constructor keeps the type's default.
    /// </summary>
    [Required]
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; }
}
