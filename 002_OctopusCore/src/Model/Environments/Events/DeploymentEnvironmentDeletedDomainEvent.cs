/*
 * Records that an environment was deleted, naming its space and id. Both are marked Required, so
 * validation that honours data annotations rejects an event missing either.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Environments.Events
{
    public class DeploymentEnvironmentDeletedDomainEvent : IDomainEvent
    {
        public DeploymentEnvironmentDeletedDomainEvent(
            SpaceId spaceId,
            DeploymentEnvironmentId deploymentEnvironmentId)
        {
            SpaceId = spaceId;
            DeploymentEnvironmentId = deploymentEnvironmentId;
        }

        [Required] public SpaceId SpaceId { get; }
        [Required] public DeploymentEnvironmentId DeploymentEnvironmentId { get; }
    }
}
