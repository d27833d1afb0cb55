/*
 * Turns deployment and runbook-run action events into analytics events that count the Kubernetes
 * manifests recorded for that action. Each public Build overload loads its execution from the
 * matching store and hands it to the shared generic Build. That method queries the manifest store
 * within the execution's space and narrows it by execution type and action. It then groups the
 * results by kind and adds a "Total" entry. If the execution is not found, the result is an empty
 * list rather than an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class KubernetesManifestsAnalyticsEventBuilder : IBuildAnalyticsEvents<DeploymentActionEvent, KubernetesManifestsAnalyticsEvent>,
                                                  IBuildAnalyticsEvents<RunbookRunActionEvent, KubernetesManifestsAnalyticsEvent>
    {
        readonly IReadOnlyDocumentStore<KubernetesResourceManifest, KubernetesResourceManifestId> kubernetesResourceManifestDocumentStore;
        readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        readonly IClock clock;

        public KubernetesManifestsAnalyticsEventBuilder(IReadOnlyDocumentStore<KubernetesResourceManifest, KubernetesResourceManifestId> kubernetesResourceManifestDocumentStore,
                                              IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
                                              IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
                                              IClock clock)
        {
            this.kubernetesResourceManifestDocumentStore = kubernetesResourceManifestDocumentStore;
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.clock = clock;
        }

        /// <summary>
        /// If the deployment no longer exists, no event is produced. Otherwise exactly one event is
        /// returned, using the deployment id's underlying string value as the event id.
        /// </summary>
        public async Task<IReadOnlyList<KubernetesManifestsAnalyticsEvent>> Build(DeploymentActionEvent source, CancellationToken cancellationToken)
        {
            var deployment = await deploymentDocumentStore.GetOrNullAsync(source.DeploymentId, cancellationToken);
            if (deployment == null)
                return Array.Empty<KubernetesManifestsAnalyticsEvent>();

            return new[] { await Build(deployment, deployment.Id.Value, source, cancellationToken) };
        }

        /// <summary>
        /// Mirrors the deployment overload. The runbook run's Id is already a string, so it is
        /// passed straight through as the event id.
        /// </summary>
        public async Task<IReadOnlyList<KubernetesManifestsAnalyticsEvent>> Build(RunbookRunActionEvent source, CancellationToken cancellationToken)
        {
            var runbookRun = await runbookRunDocumentStore.GetOrNullAsync(source.RunbookRunId, cancellationToken);
            if (runbookRun == null)
                return Array.Empty<KubernetesManifestsAnalyticsEvent>();

            return new[] { await Build(runbookRun, runbookRun.Id, source, cancellationToken) };
        }
        
        /// <summary>
        /// Only Deployment and RunbookRun are handled. Any other IExecution reaches the switch's
        /// default arm and throws ArgumentOutOfRangeException.
        /// </summary>
        async Task<KubernetesManifestsAnalyticsEvent> Build<T>(T execution, string id, ActionEvent sourceEvent, CancellationToken cancellationToken) where T : IExecution
        {
            var manifests = kubernetesResourceManifestDocumentStore
                            .ForSpace(execution.SpaceId)
                            .Query();

            // Manifests for the two execution kinds are stored as different subtypes, so OfType
            // selects the subtype before matching on the execution's own id.
            IQueryable<KubernetesResourceManifest> executionManifests = execution switch
            {
                Deployment d => manifests
                                .OfType<DeploymentKubernetesResourceManifest>()
                                .Where(krm => krm.DeploymentId == d.Id),
                RunbookRun r => manifests
                                .OfType<RunbookRunKubernetesResourceManifest>()
                                .Where(krm => krm.RunbookRunId == r.Id.ToRunbookRunId()),
                _ => throw new ArgumentOutOfRangeException(nameof(execution), execution, null)
            };

            // The action filter is composed onto the same IQueryable before ToListAsync, so the
            // whole query runs in one round trip. Only manifests for this action are loaded.
            var resourceStatuses = await
                executionManifests
                    .Where(krm => krm.DeploymentActionId == sourceEvent.ActionId.ToDeploymentActionId())
                    .ToListAsync(cancellationToken);

            // For example, kinds Deployment, Deployment and Service become {"Deployment": 2,
            // "Service": 1}.
            var resourceTypeCounts = resourceStatuses
                                     .GroupBy(resourceStatus => resourceStatus.GroupVersionKind.Kind)
                                     .ToDictionary(grouping => grouping.Key, grouping => grouping.Count());
            
            // "Total" counts every matched manifest, so for the example above it is 3. It is also
            // 0 when nothing matched.
            resourceTypeCounts.Add("Total", resourceStatuses.Count);
            
            // The timestamp comes from the clock when the event is built, not from the source
            // event.
            return new KubernetesManifestsAnalyticsEvent(execution.DeployedById.ToUserId(),
                                                clock.GetUtcTime(),
                                                execution.ProjectId,
                                                id,
                                                sourceEvent.ActionType,
                                                resourceTypeCounts);
        }
    }
}
