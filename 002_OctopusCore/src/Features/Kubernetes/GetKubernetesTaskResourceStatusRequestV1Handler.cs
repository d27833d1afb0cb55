using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.MessageContracts;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Kubernetes;

/// <summary>
/// Builds the per-step view of cluster resource statuses recorded for one server task, grouped by
/// step name and then by resource UuId.
/// </summary>
public class GetKubernetesTaskResourceStatusRequestV1Handler : IHandleRequest<GetKubernetesTaskResourceStatusRequestV1, GetKubernetesTaskResourceStatusResponseV1>
{
    private readonly IReadOnlyDocumentStore<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId> documentStore;
    private readonly IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore;
    private readonly IReadOnlyDocumentStore<Model.Projects.RunbookRun, string> runbookRunDocumentStore;
    private readonly IReadOnlyDocumentStore<KubernetesResourceManifest, KubernetesResourceManifestId> manifestDocumentStore;
    private readonly IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> taskStore;

    public GetKubernetesTaskResourceStatusRequestV1Handler(IReadOnlyDocumentStore<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId> documentStore,
                                                           IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore,
                                                           IReadOnlyDocumentStore<Model.Projects.RunbookRun, string> runbookRunDocumentStore,
                                                           IReadOnlyDocumentStore<KubernetesResourceManifest, KubernetesResourceManifestId> manifestDocumentStore,
                                                           IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> taskStore)
    {
        this.documentStore = documentStore;
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.runbookRunDocumentStore = runbookRunDocumentStore;
        this.manifestDocumentStore = manifestDocumentStore;
        this.taskStore = taskStore;
    }

    /// <summary>
    /// The task is loaded before the statuses are read; its result is not used here.
    /// </summary>
    public async Task<GetKubernetesTaskResourceStatusResponseV1> Handle(GetKubernetesTaskResourceStatusRequestV1 request, CancellationToken cancellationToken)
    {
        await taskStore.GetAsync(request.TaskId.Value, cancellationToken);
        var combinedResults = await GetKubernetesStepStatusesWithManifests(request, cancellationToken);

        var response = new KubernetesTaskResourceStatusResource { KubernetesStepsStatus = combinedResults.ToList() };
        return new GetKubernetesTaskResourceStatusResponseV1(response);
    }

    /// <summary>
    /// Pairs each status row with the manifest id derived from space, action and task, so each
    /// object in the response can point at its manifest.
    /// </summary>
    record Result(KubernetesTaskResourceStatus Status, KubernetesResourceManifestId ManifestId);

    /// <summary>
    /// Returns one KubernetesStepStatus per distinct step name. If the task has no recorded
    /// statuses, the sequence is empty.
    /// </summary>
    async Task<IEnumerable<KubernetesStepStatus>> GetKubernetesStepStatusesWithManifests(GetKubernetesTaskResourceStatusRequestV1 request, CancellationToken cancellationToken)
    {
        // Every row for the task shares the task's id and space and differs only by ActionId. So
        // two rows from the same action get equal manifest ids.
        var results = (await documentStore.GetAll(request.TaskId.Value))
           .Select(t => new Result(t, new KubernetesResourceManifestId(request.SpaceId, t.ActionId, request.TaskId.Value)))
           .ToList();
        // Manifest lookups run once per distinct action rather than once per row, and the
        // per-action dictionaries are merged into one keyed by manifest id.
        var manifests = await results
           .GroupBy(t => t.Status.ActionId)
           .AsyncParallelForEachProcessor(g => manifestDocumentStore.GetAll(g.Key), cancellationToken)
           .Select(so => so.ToDictionary(m => m.Id))
           .Reduce(d => d.MergeLeft());

        return results
           .GroupBy(x => x.Status.StepName)
           .Select(ToKubernetesStepStatus);
    }

    /// <summary>
    /// The group always has at least one member, so First and Max cannot fail. LastUpdated is the
    /// newest LastModified across all rows of the step.
    /// </summary>
    static KubernetesStepStatus ToKubernetesStepStatus(IGrouping<string, Result> grp) =>
        new()
        {
            StepName = grp.First().Status.StepName,
            LastUpdated = grp.Max(taskResourceStatus => taskResourceStatus.Status.LastModified), // we will also display when the step was last updated
            KubernetesObjects = grp.GroupBy(taskResourceStatus => taskResourceStatus.Status.UuId)
                                   .Select(grpUuid => ToKubernetesObjectStatus(grpUuid.First().Status, grpUuid.First().ManifestId))
                                   .ToList()
        };

    /// <summary>
    /// Data is stored as a JSON string and parsed here. A value that is not a JSON object makes
    /// JObject.Parse throw, which fails the whole request.
    /// </summary>
    static KubernetesObjectStatus ToKubernetesObjectStatus(KubernetesTaskResourceStatus resourceStatus, KubernetesResourceManifestId manifestId) =>
        new()
        {
            Status = resourceStatus.Status,
            ClusterName = resourceStatus.ClusterName,
            Name = resourceStatus.Name,
            Kind = resourceStatus.Kind,
            Namespace = resourceStatus.Namespace,
            Data = JObject.Parse(resourceStatus.Data),
            LastModified = resourceStatus.LastModified,
            ManifestId = manifestId
        };
}
