/*
 * Turns deployment and runbook-run action events into one analytics event that counts the
 * Kubernetes resources tracked for that action, grouped by kind. Each public Build overload loads
 * its execution record, returns an empty list if the record is missing, and otherwise hands the
 * record and its id as a string to the shared private Build. That method queries the resource
 * status store within the execution's space, filtered to the execution's task and the event's
 * action. It then counts the results per kind, adds a Total, and stamps the event with the clock's
 * current UTC time.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class KubernetesObjectTypeAnalyticsEventBuilder : IBuildAnalyticsEvents<DeploymentActionEvent, KubernetesObjectTypeAnalyticsEvent>, IBuildAnalyticsEvents<RunbookRunActionEvent, KubernetesObjectTypeAnalyticsEvent>
    {
        /// <summary>
        /// Per-task Kubernetes resource statuses, queried per space and filtered by task and action
        /// id.
        /// </summary>
        private readonly IReadOnlyDocumentStore<KubernetesTaskResourceStatus,
            KubernetesTaskResourceStatusId> kubernetesObjectStatusStore;
        private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore;
        private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookStore;
        private readonly IClock clock;

        public KubernetesObjectTypeAnalyticsEventBuilder(
            IReadOnlyDocumentStore<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId>
                kubernetesObjectStatusStore,
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookStore,
            IClock clock)
        {
            this.kubernetesObjectStatusStore = kubernetesObjectStatusStore;
            this.deploymentStore = deploymentStore;
            this.runbookStore = runbookStore;
            this.clock = clock;
        }

        public async Task<IReadOnlyList<KubernetesObjectTypeAnalyticsEvent>> Build(DeploymentActionEvent sourceEvent, CancellationToken cancellationToken)
        {
            // The deployment id value is unwrapped to a string so both paths can share the private
            // builder.
            var deployment = await deploymentStore.GetOrNullAsync(sourceEvent.DeploymentId, cancellationToken);

            // A missing deployment produces an empty list, so no telemetry is emitted for it.
            if (deployment == null)
                return Array.Empty<KubernetesObjectTypeAnalyticsEvent>();

            return [await Build(deployment, deployment.Id.Value, sourceEvent, cancellationToken)];
        }

        public async Task<IReadOnlyList<KubernetesObjectTypeAnalyticsEvent>> Build(RunbookRunActionEvent sourceEvent,
            CancellationToken cancellationToken)
        {
            // Runbook runs are keyed by a plain string id, which is passed through unchanged.
            var runbookRun = await runbookStore.GetOrNullAsync(sourceEvent.RunbookRunId, cancellationToken);

            if (runbookRun == null)
                return Array.Empty<KubernetesObjectTypeAnalyticsEvent>();

            return [await Build(runbookRun, runbookRun.Id, sourceEvent, cancellationToken)];
        }

        /// <summary>
        /// The parameter named deployment holds either a deployment or a runbook run, since both
        /// are used only through IExecution.
        /// </summary>
        async Task<KubernetesObjectTypeAnalyticsEvent> Build(IExecution deployment,
            string id,
            ActionEvent sourceEvent,
            CancellationToken cancellationToken)
        {
            // Both filters must match, so statuses from other actions in the same task are left
            // out. The task id is converted with ToServerTaskId before the comparison.
            var resourceStatuses = await kubernetesObjectStatusStore.ForSpace(deployment.SpaceId)
                .Query()
                .Where(resourceStatus => resourceStatus.TaskId == deployment.TaskId.ToServerTaskId())
                .Where(resourceStatus => resourceStatus.ActionId == sourceEvent.ActionId)
                .ToListAsync(cancellationToken);

            // Collects counts of the different resources grouped by their kind: { "configMap": 2, "deployment": 1, "service": 5, .... }
            var resourceCounts = resourceStatuses.GroupBy(resourceStatus => resourceStatus.Kind)
                                                 .ToDictionary(grouping => grouping.Key,
                                                               grouping => grouping.Count());

            // Add total count of all resources in one property: { "configMap": 2, "deployment": 1, "service": 5, "Total": 8 }
            resourceCounts.Add("Total", resourceStatuses.Count);

            // The user is the execution's DeployedById converted to a user id. The timestamp is
            // the time of building, not the time of the execution.
            var analyticsEvent = new KubernetesObjectTypeAnalyticsEvent(deployment.DeployedById.ToUserId(), clock.GetUtcTime(),
                                                                        deployment.ProjectId, id,
                                                                        sourceEvent.ActionType, resourceCounts);
            return analyticsEvent;
        }
    }
}
