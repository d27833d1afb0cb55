/*
 * Superseded deletion contract using a plain string process id alongside the deleted action id. It
 * is internal by default, and the Obsolete error flag turns any reference into a compile error, in
 * favour of DeploymentProcessStepDeletedEventV3.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    [Obsolete("Use DeploymentProcessStepDeletedEventV3", true)]
    class DeploymentProcessStepDeletedV2Event : IEvent
    {
        public DeploymentProcessStepDeletedV2Event(string processId, string deletedActionId)
        {
            ProcessId = processId;
            DeletedActionId = deletedActionId;
        }

        [Required]
        public string ProcessId { get; }

        [Required]
        public string DeletedActionId { get; }
    }
}
