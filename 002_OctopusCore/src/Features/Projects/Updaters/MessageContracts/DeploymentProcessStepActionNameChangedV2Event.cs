/*
 * Superseded rename contract that identifies the process by a plain string instead of a
 * DeploymentProcessIdentifier. Having no access modifier, the class is internal to its assembly.
 * The Obsolete error flag turns any reference into a compile error;
 * DeploymentProcessStepActionNameChangedEventV3 replaces it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Time;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    [Obsolete("Use DeploymentProcessStepActionNameChangedEventV3", true)]
    class DeploymentProcessStepActionNameChangedV2Event : IEvent
    {
        public DeploymentProcessStepActionNameChangedV2Event(string processId, string oldActionId, string newActionId, ProjectId projectId)
        {
            ProcessId = processId;
            OldActionId = oldActionId;
            NewActionId = newActionId;
            ProjectId = projectId;
        }

        [Required]
        public string ProcessId { get; }
        [Required] 
        public string OldActionId { get; }
        [Required] 
        public string NewActionId { get; }
        [Required] 
        public ProjectId ProjectId { get; }
    }
}
