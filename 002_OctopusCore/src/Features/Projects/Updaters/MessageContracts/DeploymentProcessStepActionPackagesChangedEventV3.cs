/*
 * Message contract for a change to an action's packages. It carries only the process identifier
 * and the action ids before and after the change, all marked Required for data-annotation
 * validation, and not the actions themselves.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    public class DeploymentProcessStepActionPackagesChangedEventV3 : IEvent
    {
        public DeploymentProcessStepActionPackagesChangedEventV3(
            DeploymentProcessIdentifier processId, string oldActionId, string newActionId)
        {
            ProcessId = processId;
            OldActionId = oldActionId;
            NewActionId = newActionId;
        }

        [Required]
        public DeploymentProcessIdentifier ProcessId { get; }

        [Required] 
        public string OldActionId { get; }
        
        [Required]
        public string NewActionId { get; }
    }
}
