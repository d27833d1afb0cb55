/*
 * Defines an immutable message contract event that carries per-step statistics for one server task
 * execution, together with the identifiers that place it. The constructor copies each argument
 * into a get-only property, so the event's fields are fixed once it is built, though the list it
 * holds is the caller's own instance. Runbook, deployment and run identifiers are all accepted
 * together, and the class itself puts no condition on which of them are set.
 */
using Octopus.Core.Model.ServerTasks;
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
    public class PerStepStatisticsComputedEvent : IEvent
    {
        public PerStepStatisticsComputedEvent(
            SpaceId spaceId,
            ProjectId projectId,
            RunbookId runbookId,
            DeploymentId deploymentId,
            RunbookRunId runbookRunId,
            DeploymentEnvironmentId environmentId,
            string serverTaskName,
            string serverTaskState,
            ServerTaskId serverTaskId,
            int serverTaskDurationSeconds,
            ExecutionPipeline? executionPipeline,
            List<SortedDictionary<string, object>> perStepData,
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
            ServerTaskState = serverTaskState;
            ServerTaskDurationSeconds = serverTaskDurationSeconds;
            ExecutionPipeline = executionPipeline;
            // Stores the caller's list reference, not a copy, so changes the caller makes to it
            // later show through PerStepData.
            PerStepData = perStepData;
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
        public string ServerTaskState { get; }
        public int ServerTaskDurationSeconds { get; }
        public ExecutionPipeline? ExecutionPipeline { get; }
        /// <summary>
        /// Each step is one dictionary whose keys enumerate in sorted order, so a step's entries
        /// come out in a stable key order whatever order they were added in.
        /// </summary>
        public List<SortedDictionary<string, object>> PerStepData { get; }
        public DateTimeOffset TimestampEpoch { get; }
    }
}
