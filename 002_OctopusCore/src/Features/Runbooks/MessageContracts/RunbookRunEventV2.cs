/*
 * Describes an event raised for a runbook run. It identifies the run by ids and carries an event
 * type and a task log correlation id, rather than the whole run model. All values except TenantId
 * are required and are assigned only through the constructor.
 */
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
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class RunbookRunEventV2 : IEvent
    {
        /// <summary>
        /// The parameter order differs from the property order, and eventType comes last, so
        /// callers must match it by position or use named arguments.
        /// </summary>
        public RunbookRunEventV2(SpaceId spaceId, ProjectId projectId, RunbookId runbookId, RunbookRunId runbookRunId, DeploymentEnvironmentId environmentId, CorrelationId taskLogCorrelationId, RunbookRunEventType eventType)
        {
            EventType = eventType;
            RunbookRunId = runbookRunId;
            SpaceId = spaceId;
            ProjectId = projectId;
            RunbookId = runbookId;
            EnvironmentId = environmentId;
            TaskLogCorrelationId = taskLogCorrelationId;
        }

        /// <summary>
        /// The protected constructor creates an empty event. The get-only properties have no
        /// setters, so only the public constructor fills them.
        /// </summary>
        protected RunbookRunEventV2() { }

        [Required]
        public RunbookRunEventType EventType { get; }

        [Required]
        public RunbookRunId RunbookRunId { get; }

        /// <summary>
        /// TenantId is not a constructor parameter. It is init-only, so it stays null unless the
        /// creator sets it in an object initializer.
        /// </summary>
        [Optional]
        public TenantId TenantId { get; init; }

        [Required]
        public SpaceId SpaceId { get; }

        [Required]
        public ProjectId ProjectId { get; }

        [Required]
        public RunbookId RunbookId { get; }

        [Required]
        public DeploymentEnvironmentId EnvironmentId { get; }
        
        [Required]
        public CorrelationId TaskLogCorrelationId { get; }
    }
}
