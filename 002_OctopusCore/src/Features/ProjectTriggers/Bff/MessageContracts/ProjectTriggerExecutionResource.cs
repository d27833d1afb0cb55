/*
 * Contract describing one trigger execution: when it ran, whether it ran to completion, whether it
 * invoked its action, the reason text and a type-specific detail. Json.NET builds it through the
 * attributed constructor, and the protected parameterless one serves serializers that need it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.ProjectTriggers.Bff.MessageContracts
{
    [MessageContract]
    public class ProjectTriggerExecutionResource : Resource
    {
        protected ProjectTriggerExecutionResource()
        {
            // for serialization
        }

        [Newtonsoft.Json.JsonConstructor]
        public ProjectTriggerExecutionResource(DateTimeOffset executedAt, bool ranToCompletion, bool actionInvoked, string reason, ProjectTriggerExecutionDetailResource detail)
        {
            ExecutedAt = executedAt;
            RanToCompletion = ranToCompletion;
            ActionInvoked = actionInvoked;
            Reason = reason;
            Detail = detail;
        }

        [Required]
        public DateTimeOffset ExecutedAt { get; set; }

        [Required]
        public bool RanToCompletion { get; set; }

        [Required]
        public bool ActionInvoked { get; set; }

        [Required]
        public string Reason { get; set; }

        /// <summary>
        /// Detail has only a getter, so it can be set only through the constructor.
        /// </summary>
        [Required]
        public ProjectTriggerExecutionDetailResource Detail { get; }
    }
}
