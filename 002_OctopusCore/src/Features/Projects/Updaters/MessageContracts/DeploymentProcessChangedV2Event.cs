/*
 * Superseded contract that named the changed process by a plain string id. Referencing it is a
 * compile error that points callers to DeploymentProcessChangedEventV3.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.Projects.Updaters.MessageContracts
{
    [MessageContract]
    [Obsolete("Use DeploymentProcessChangedEventV3", true)]
    public class DeploymentProcessChangedV2Event : IEvent
    {
        public DeploymentProcessChangedV2Event(string processId)
        {
            ProcessId = processId;
        }

        [Required]
        public string ProcessId { get; }
    }
}
