/*
 * Domain event carrying an ephemeral environment that has been deprovisioned. RemoveTheEnvironment
 * handles it by removing that environment from its document store.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

#nullable enable
public class EphemeralEnvironmentDeprovisionedDomainEvent(EphemeralDeploymentEnvironment ephemeralDeploymentEnvironment) : IDomainEvent
{
    /// <summary>
    /// Chains to the primary constructor with null!, so an event built this way holds a null
    /// environment.
    /// </summary>
    protected EphemeralEnvironmentDeprovisionedDomainEvent() : this(null!)
    {

    }

    [Required]
    public EphemeralDeploymentEnvironment EphemeralDeploymentEnvironment { get; } = ephemeralDeploymentEnvironment;
}
#nullable restore
