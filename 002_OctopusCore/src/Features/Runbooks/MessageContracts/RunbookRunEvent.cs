/*
 * An old event that carried the whole RunbookRun model together with an event type and a task log
 * correlation id. All three are assigned only in the constructor.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    /// <summary>
    /// Because Obsolete is marked as an error, any code that references this type fails to compile,
    /// which forces callers onto RunbookRunEventV2.
    /// </summary>
    [MessageContract]
    [Obsolete("Please use RunbookRunEventV2", true)]
    public class RunbookRunEvent : IEvent
    {
        public RunbookRunEvent(RunbookRunEventType eventType, RunbookRun deployment, CorrelationId taskLogCorrelationId)
        {
            EventType = eventType;
            RunbookRun = deployment;
            TaskLogCorrelationId = taskLogCorrelationId;
        }

        [Required]
        public RunbookRunEventType EventType { get; }

        [Required]
        public RunbookRun RunbookRun { get; }

        [Required]
        public CorrelationId TaskLogCorrelationId { get; }
    }
}
