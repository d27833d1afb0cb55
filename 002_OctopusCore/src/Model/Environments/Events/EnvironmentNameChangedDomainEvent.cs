/*
 * Signals that an environment was renamed, carrying only its id and not the new name. Through
 * ToApiEvent it converts into an EnvironmentNameChangedEvent for the same environment id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Environments.Events
{
    public class EnvironmentNameChangedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public EnvironmentNameChangedDomainEvent(
            DeploymentEnvironmentId deploymentEnvironmentId)
        {
            DeploymentEnvironmentId = deploymentEnvironmentId;
        }

        [Required] public DeploymentEnvironmentId DeploymentEnvironmentId { get; }

        public IEvent ToApiEvent()
        {
            return new EnvironmentNameChangedEvent(DeploymentEnvironmentId);
        }
    }
}
