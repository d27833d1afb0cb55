/*
 * Defines an immutable message contract event that records the outcome of a compatibility
 * detection run for one server task. It holds an overall IsCompatible flag, the individual rule
 * evaluation events, and the space, project, runbook, deployment, run and environment identifiers
 * that place it. Every property is get-only and set once in the constructor.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2.MessageContracts
{
    [MessageContract]
    public class ProcessExecutionCompatibilityDetectionRanEvent : IEvent
    {
        /// <summary>
        /// Parameters are positional and isCompatible comes before the rule list, though the body
        /// assigns them in the other order, so callers must follow the parameter order.
        /// </summary>
        public ProcessExecutionCompatibilityDetectionRanEvent(
            SpaceId spaceId,
            ProjectId projectId,
            RunbookId runbookId,
            DeploymentId deploymentId,
            RunbookRunId runbookRunId,
            DeploymentEnvironmentId environmentId,
            string serverTaskName,
            ServerTaskId serverTaskId,
            bool isCompatible,
            List<V2CompatibilityRuleEvaluationEvent> v2CompatibilityRuleEvaluationEvents,
            DateTimeOffset timestampEpoch)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            RunbookId = runbookId;
            DeploymentId = deploymentId;
            RunbookRunId = runbookRunId;
            EnvironmentId = environmentId;
            ServerTaskName = serverTaskName;
            ServerTaskId = serverTaskId;
            // Keeps the caller's list instance rather than copying it.
            V2CompatibilityRuleEvaluationEvents = v2CompatibilityRuleEvaluationEvents;
            IsCompatible = isCompatible;
            TimestampEpoch = timestampEpoch;
        }
        
        public SpaceId SpaceId { get; }
        public ProjectId ProjectId { get; }
        public RunbookId RunbookId { get; }
        public DeploymentId DeploymentId { get; }
        public RunbookRunId RunbookRunId { get; }
        public DeploymentEnvironmentId EnvironmentId { get; }
        public string ServerTaskName { get; }
        public ServerTaskId ServerTaskId { get; }
        public List<V2CompatibilityRuleEvaluationEvent> V2CompatibilityRuleEvaluationEvents { get; }
        /// <summary>
        /// Taken as given from the caller. Nothing here derives it from the rule evaluations, so
        /// the two agree only if the caller makes them agree.
        /// </summary>
        public bool IsCompatible { get; }
        public DateTimeOffset TimestampEpoch { get; }
    }
}
