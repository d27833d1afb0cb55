/*
 * Answers a request for the Kubernetes resource status of a server task by reading the stored
 * per-resource status rows for that task and shaping them into per-step groups. Handle awaits a
 * task lookup, then GetKubernetesStepStatusesWithManifests queries the rows and, through
 * LoadManifestsForTask, the manifests of the deployment or runbook run that owns the task. Each
 * row is paired with a matching manifest id. Rows are grouped by step name and then by resource
 * UuId, so each resource appears once per step.
 */
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.MessageContracts;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Kubernetes;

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

    public async Task<GetKubernetesTaskResourceStatusResponseV1> Handle(GetKubernetesTaskResourceStatusRequestV1 request, CancellationToken cancellationToken)
    {
        await taskStore.GetAsync(request.TaskId.Value, cancellationToken);
        var combinedResults = await GetKubernetesStepStatusesWithManifests(request, cancellationToken);

        var response = new KubernetesTaskResourceStatusResource { KubernetesStepsStatus = combinedResults.ToList() };
        return new GetKubernetesTaskResourceStatusResponseV1(response);
    }

    /// <summary>
    /// Pairs one status row with the id of the manifest matched to it; the id is null when no
    /// recorded manifest fits the row.
    /// </summary>
    record Result(KubernetesTaskResourceStatus Status, KubernetesResourceManifestId? ManifestId);

    /// <summary>
    /// The manifests recorded for the deployment or runbook run the task executes; none when the
    /// task runs neither.
    /// </summary>
    async Task<IReadOnlyList<KubernetesResourceManifest>> LoadManifestsForTask(string taskId, CancellationToken cancellationToken)
    {
        // A task is looked up as a deployment first; when one is found, runbook runs are never
        // queried, so the manifests come from the deployment alone.
        var deployment = await deploymentDocumentStore.Query().Where(d => d.TaskId == taskId).FirstOrDefaultAsync(cancellationToken);
        if (deployment != null)
            return await manifestDocumentStore.Query().OfType<DeploymentKubernetesResourceManifest>().Where(m => m.DeploymentId == deployment.Id).ToListAsync(cancellationToken);

        var runbookRun = await runbookRunDocumentStore.Query().Where(r => r.TaskId == taskId).FirstOrDefaultAsync(cancellationToken);
        if (runbookRun != null)
        {
            // The runbook run's id is a plain string here and is converted so it can be compared
            // with the manifest's typed RunbookRunId.
            var runbookRunId = runbookRun.Id.ToRunbookRunId();
            return await manifestDocumentStore.Query().OfType<RunbookRunKubernetesResourceManifest>().Where(m => m.RunbookRunId == runbookRunId).ToListAsync(cancellationToken);
        }

        return Array.Empty<KubernetesResourceManifest>();
    }

    async Task<IEnumerable<KubernetesStepStatus>> GetKubernetesStepStatusesWithManifests(GetKubernetesTaskResourceStatusRequestV1 request, CancellationToken cancellationToken)
    {
        // Each row is paired with the manifest its step recorded for the same resource on the same
        // target (action, machine, name, kind and namespace) in the task's deployment or runbook
        // run; a row with no such manifest has no manifest id.
        var statuses = await documentStore.Query().Where(s => s.TaskId == request.TaskId).ToListAsync(cancellationToken);
        // Manifests are loaded once per request and matched in memory, so each status row scans
        // the whole manifest list.
        var manifests = await LoadManifestsForTask(request.TaskId.Value, cancellationToken);
        var results = statuses
           .Select(t => new Result(t, manifests.FirstOrDefault(m => m.DeploymentActionId?.Value == t.ActionId
                                                                   && m.MachineId == t.TargetId
                                                                   && m.Name == t.Name
                                                                   && m.GroupVersionKind?.Kind == t.Kind
                                                                   && string.Equals(m.KubernetesNamespace?.Value, t.Namespace, StringComparison.OrdinalIgnoreCase))?.Id))
           .ToList();

        // Groups keep the order in which their step names first appear among the status rows. The
        // sequence is lazy and is materialized by ToList in Handle.
        return results
           .GroupBy(x => x.Status.StepName)
           .Select(ToKubernetesStepStatus);
    }

    /// <summary>
    /// LastUpdated is the latest LastModified of any row in the step, and rows sharing a UuId
    /// collapse to the first one. For example, rows for UuIds A, A and B give two objects, with A
    /// taken from its first row together with that row's manifest id.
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
    /// Data must hold a JSON object; JObject.Parse throws on anything else, which fails the whole
    /// request. ManifestId is still null when no manifest matched, and the ! only silences the
    /// nullable warning.
    /// </summary>
    static KubernetesObjectStatus ToKubernetesObjectStatus(KubernetesTaskResourceStatus resourceStatus, KubernetesResourceManifestId? manifestId) =>
        new()
        {
            Status = resourceStatus.Status,
            ClusterName = resourceStatus.ClusterName,
            Name = resourceStatus.Name,
            Kind = resourceStatus.Kind,
            Namespace = resourceStatus.Namespace,
            Data = JObject.Parse(resourceStatus.Data),
            LastModified = resourceStatus.LastModified,
            ManifestId = manifestId!
        };
}
