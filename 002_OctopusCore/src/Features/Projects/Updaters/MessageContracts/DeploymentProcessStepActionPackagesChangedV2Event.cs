/*
 * Superseded package-change contract that identifies the process by a plain string id and the
 * action by its old and new ids. It is internal by default, and the Obsolete error flag makes any
 * reference a compile error, in favour of DeploymentProcessStepActionPackagesChangedEventV3.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    [Obsolete("Use DeploymentProcessStepActionPackagesChangedEventV3", true)]
    class DeploymentProcessStepActionPackagesChangedV2Event : IEvent
    {
        public DeploymentProcessStepActionPackagesChangedV2Event(string processId, string oldActionId, string newActionId)
        {
            ProcessId = processId;
            OldActionId = oldActionId;
            NewActionId = newActionId;
        }

        [Required]
        public string ProcessId { get; }

        [Required] 
        public string OldActionId { get; }
        
        [Required]
        public string NewActionId { get; }
    }
}
