/*
 * Message contract raised when an action in a deployment process is renamed, carrying identifiers
 * rather than full action objects.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    public class DeploymentProcessStepActionNameChangedEventV3 : IEvent
    {
        /// <summary>
        /// Every property is marked Required for data-annotation validation. The old and new action
        /// ids travel together, so a receiver can relate the identity before the rename to the one
        /// after it.
        /// </summary>
        public DeploymentProcessStepActionNameChangedEventV3(DeploymentProcessIdentifier processId, string oldActionId, string newActionId, ProjectId projectId)
        {
            ProcessId = processId;
            OldActionId = oldActionId;
            NewActionId = newActionId;
            ProjectId = projectId;
        }

        [Required]
        public DeploymentProcessIdentifier ProcessId { get; }
        [Required] 
        public string OldActionId { get; }
        [Required] 
        public string NewActionId { get; }
        [Required] 
        public ProjectId ProjectId { get; }
    }
}
