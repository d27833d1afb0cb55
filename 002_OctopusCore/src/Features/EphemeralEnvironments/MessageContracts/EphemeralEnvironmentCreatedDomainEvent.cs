/*
 * Domain event carrying the ephemeral environment that was created, captured from the primary
 * constructor into a get-only property.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class EphemeralEnvironmentCreatedDomainEvent(EphemeralDeploymentEnvironment ephemeralDeploymentEnvironment) : IDomainEvent
{
    [Required]
    public EphemeralDeploymentEnvironment EphemeralDeploymentEnvironment { get; } = ephemeralDeploymentEnvironment;
}
