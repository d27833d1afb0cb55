/*
 * Answers a request for Kubernetes resource manifest summaries that belong to either a deployment
 * or a runbook run. Handle builds two deferred queries scoped by whichever id is set: one for
 * manifests, and one for task resource statuses reached through the owning task id.
 * LoadResourceStatusLookup joins those two queries on the resource's identity to map each manifest
 * id to a status string. The manifests are then loaded, their content is fetched in a batch, and
 * each manifest whose content came back is mapped to a summary with its status, if one was found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.Mapping;
using Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff
{
    public class GetKubernetesResourceManifestSummariesBffRequestHandler :
        IHandleRequest<GetKubernetesResourceManifestSummariesBffRequest, GetKubernetesResourceManifestSummariesBffResponse>
    {
        readonly IReadOnlyDocumentStore<KubernetesResourceManifest, KubernetesResourceManifestId> resourceManifestDocumentStore;
        readonly IReadOnlyDocumentStore<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId> resourceStatusDocumentStore;
        readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        readonly IKubernetesResourceManifestContentLoader contentLoader;

        public GetKubernetesResourceManifestSummariesBffRequestHandler(
            IReadOnlyDocumentStore<KubernetesResourceManifest, KubernetesResourceManifestId> resourceManifestDocumentStore,
            IReadOnlyDocumentStore<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId> resourceStatusDocumentStore,
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
            IKubernetesResourceManifestContentLoader contentLoader)
        {
            this.resourceManifestDocumentStore = resourceManifestDocumentStore;
            this.resourceStatusDocumentStore = resourceStatusDocumentStore;
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.contentLoader = contentLoader;
        }

        public async Task<GetKubernetesResourceManifestSummariesBffResponse> Handle(GetKubernetesResourceManifestSummariesBffRequest request, CancellationToken cancellationToken)
        {
            IQueryable<KubernetesResourceManifest> resourceManifestQuery;
            IQueryable<KubernetesTaskResourceStatus> resourceStatusQuery;

            // DeploymentId is checked first, so if both ids are set the runbook run id is ignored.
            if (request.DeploymentId != null)
            {
                resourceManifestQuery = resourceManifestDocumentStore.Query()
                    .OfType<DeploymentKubernetesResourceManifest>()
                    .Where(krm => krm.DeploymentId == request.DeploymentId);

                // Statuses record a task id rather than a deployment id, so they are joined to
                // deployments on the task id and then filtered to the requested deployment.
                resourceStatusQuery = resourceStatusDocumentStore.Query()
                    .Join(deploymentDocumentStore.Query(), kos => kos.TaskId.Value, deployment => deployment.TaskId, (kos, deployment) => new { kos, deployment })
                    .Where(x => x.deployment.Id == request.DeploymentId)
                    .Select(x => x.kos);
            }
            else if (request.RunbookRunId != null)
            {
                resourceManifestQuery = resourceManifestDocumentStore.Query()
                    .OfType<RunbookRunKubernetesResourceManifest>()
                    .Where(krm => krm.RunbookRunId == request.RunbookRunId);

                // This mirrors the deployment branch, with the task id linking statuses to the
                // runbook run.
                resourceStatusQuery = resourceStatusDocumentStore.Query()
                    .Join(runbookRunDocumentStore.Query(), kos => kos.TaskId.Value, runbookRun => runbookRun.TaskId, (kos, runbookRun) => new { kos, runbookRun })
                    .Where(x => x.runbookRun.Id == request.RunbookRunId.Value)
                    .Select(x => x.kos);
            }
            else
            {
                // With neither id set, nothing is queried and the request fails.
                throw new DomainException("Either DeploymentId or RunbookRunId must be set");
            }

            // Both queries are still unexecuted here; they are passed in so the status lookup can
            // join them itself.
            var resourceStatusLookup = await LoadResourceStatusLookup(resourceStatusQuery, resourceManifestQuery, cancellationToken);

            // The manifest query is executed separately from the join, returning the full manifest
            // records.
            var resources = await resourceManifestQuery.ToListAsync(cancellationToken);

            // The result is keyed by manifest id, and this key is what decides which manifests
            // appear in the response.
            var manifestContentLookup = await contentLoader.LoadSafeManifestContentInParallelBatch(resources, cancellationToken);

            // Manifests with no entry in the content lookup are dropped. A manifest with no
            // matching status still appears, with a null status from GetValueOrDefault.
            return new GetKubernetesResourceManifestSummariesBffResponse(resources
                .Where(krm => manifestContentLookup.ContainsKey(krm.Id))
                .Select(krm => krm.ToKubernetesResourceManifestSummaryResource(manifestContentLookup[krm.Id],
                    resourceStatusLookup.GetValueOrDefault(krm.Id)))
                .ToList());
        }

        /// <summary>
        /// This is an inner join, so a manifest that matches no status is simply absent from the
        /// lookup rather than mapped to null.
        /// </summary>
        static async Task<Dictionary<KubernetesResourceManifestId, string>> LoadResourceStatusLookup(
            IQueryable<KubernetesTaskResourceStatus> resourceStatusQuery,
            IQueryable<KubernetesResourceManifest> resourceManifestQuery,
            CancellationToken cancellationToken)
        {
            // Both key selectors build anonymous types with the same member names in the same
            // order, which is what lets them compare as equal. The manifest's namespace wrapper is
            // unwrapped to its value, or null, so it matches the status's plain Namespace field.
            return await resourceManifestQuery.Join(resourceStatusQuery,
                krm => new
                {
                    TargetId = krm.MachineId,
                    ActionID = krm.DeploymentActionId.Value,
                    Name = krm.Name,
                    Namespace = krm.KubernetesNamespace != null ? krm.KubernetesNamespace.Value : null,
                    Group = krm.GroupVersionKind.Group,
                    Kind = krm.GroupVersionKind.Kind
                },
                resourceStatus => new
                {
                    TargetId = resourceStatus.TargetId,
                    ActionID = resourceStatus.ActionId,
                    Name = resourceStatus.Name,
                    Namespace = resourceStatus.Namespace,
                    Group = resourceStatus.Group,
                    Kind = resourceStatus.Kind
                },
                (krm, resourceStatus) => new { krm.Id, resourceStatus.Status })
                .ToDictionaryAsync(x => x.Id, x => x.Status, cancellationToken);
        }
    }
}
