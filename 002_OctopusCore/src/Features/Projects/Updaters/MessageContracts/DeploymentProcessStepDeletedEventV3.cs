/*
 * Message contract announcing that an action was removed from a deployment process. It identifies
 * the process by its identifier and the action by the deleted action's id, both Required for
 * data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    public class DeploymentProcessStepDeletedEventV3 : IEvent
    {
        public DeploymentProcessStepDeletedEventV3(DeploymentProcessIdentifier processId, string deletedActionId)
        {
            ProcessId = processId;
            DeletedActionId = deletedActionId;
        }

        [Required]
        public DeploymentProcessIdentifier ProcessId { get; }

        [Required]
        public string DeletedActionId { get; }
    }
}
