/*
 * Lists artifacts one page at a time, filtered and sorted from fields of the request. Handle
 * builds a query over the artifact store and narrows it by an optional "regarding" document id, by
 * a list of ids, and by a filename fragment. It orders the results by creation time, fetches one
 * page plus the total count, and maps the rows to resources with paging links. GetRegardingQuery
 * chooses a filter from the id's prefix. Release and runbook snapshot ids become subqueries over
 * deployments or runbook runs. A single deployment or runbook run is loaded first to obtain its
 * task id.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Artifacts.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Artifacts;

class GetArtifactsRequestHandler : IHandleRequest<Artifacts.MessageContracts.GetArtifactsRequest, Artifacts.MessageContracts.GetArtifactsResponse>
{
    readonly IReadOnlyDocumentStore<Model.ServerTasks.Artifact, string> artifactDocumentStore;
    readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
    readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
    readonly ITableNameProvider tableNameProvider;

    public GetArtifactsRequestHandler(
        IReadOnlyDocumentStore<Model.ServerTasks.Artifact, string> artifactDocumentStore,
        IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
        IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
        ITableNameProvider tableNameProvider)
    {
        this.artifactDocumentStore = artifactDocumentStore;
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.runbookRunDocumentStore = runbookRunDocumentStore;
        this.tableNameProvider = tableNameProvider;
    }

    public async Task<Artifacts.MessageContracts.GetArtifactsResponse> Handle(Artifacts.MessageContracts.GetArtifactsRequest request, CancellationToken cancellationToken)
    {
        var query = artifactDocumentStore.Query();
        var regarding = request.Regarding;
        var ids = request.Ids;
        var partialName = request.PartialName;
        // Any Order value other than "asc" in any casing, such as "desc", gives newest-first
        // ordering.
        var orderAsc = request.Order.Equals("asc", System.StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(regarding))
            query = await GetRegardingQuery(query, regarding, cancellationToken);

        query = query.FilterByIds(ids);

        if (!string.IsNullOrWhiteSpace(partialName))
            query = query.Where(a => a.Filename.Contains(partialName));

        // ThenBy on Id gives artifacts with equal Created times a fixed order, so consecutive
        // pages neither repeat nor skip such rows.
        var orderedQuery = (orderAsc ? query.OrderBy(a => a.Created) : query.OrderByDescending(a => a.Created))
            .ThenBy(a => a.Id);

        var (skip, take) = request.GetPaginationValues();
        // One call yields both the rows for this page and the total match count that the paginated
        // collection needs for its links.
        var (resources, totalResults) = await orderedQuery.ToListWithCountAsync(skip, take, cancellationToken);
        var items = resources.Select(a => a.ToArtifactResource());

        var artifactRoutes = Route.Api.ForSpace(request.SpaceId).Artifacts;

        return new Artifacts.MessageContracts.GetArtifactsResponse(items
            .ToPaginatedCollection(artifactRoutes.Index, skip, take, totalResults, request));
    }

    public async Task<IQueryable<Model.ServerTasks.Artifact>> GetRegardingQuery(IQueryable<Model.ServerTasks.Artifact> query, string regarding,
        CancellationToken cancellationToken)
    {
        // Prefixes are tested in this order and the first match wins; an id matching none of them
        // ends in NotSupportedException.
        if (regarding.StartsWith(GetPrefix<Release>()))
            return RegardingRelease(query, regarding);

        if (regarding.StartsWith(GetPrefix<RunbookSnapshot>()))
            return RegardRunbookSnapshot(query, regarding);
        
        if (regarding.StartsWith(GetPrefix<Deployment>()))
        {
            // Artifacts are tied to server tasks, so the deployment is loaded only to read its
            // TaskId and filter on ServerTaskId.
            var deployment = await deploymentDocumentStore.GetAsync(regarding.ToDeploymentId(), cancellationToken);
            return query.Where(artifact => artifact.ServerTaskId == deployment.TaskId);
        }

        if (regarding.StartsWith(GetPrefix<RunbookRun>()))
        {
            var runbookRun = await runbookRunDocumentStore.GetAsync(regarding, cancellationToken);
            return query.Where(artifact => artifact.ServerTaskId == runbookRun.TaskId);
        }

        // A server task id already is the ServerTaskId value, so it is compared directly with no
        // lookup.
        if (regarding.StartsWith(GetPrefix<ServerTask>()))
            return query.Where(a => a.ServerTaskId == regarding);
        
        if (regarding.StartsWith(GetPrefix<Project>()))
            return query.Where(a => a.ProjectId == regarding.ToProjectId());

        if (regarding.StartsWith(GetPrefix<StaticDeploymentEnvironment>()))
            return query.Where(a => a.EnvironmentId == regarding.ToDeploymentEnvironmentId());

        if (regarding.StartsWith(GetPrefix<Tenant>()))
            return query.Where(a => a.TenantId == regarding.ToTenantId());

        throw new System.NotSupportedException("Could not determine how to filter by document with id " + regarding);
    }

    private IQueryable<Model.ServerTasks.Artifact> RegardingRelease(IQueryable<Model.ServerTasks.Artifact> query, string releaseId)
    {
        // This task-id query is not run here; it is embedded in the artifact query through
        // Contains, so both are evaluated together as one query.
        var taskIds = deploymentDocumentStore.Query()
            .Where(d => d.ReleaseId == releaseId.ToReleaseId())
            .Select(d => d.TaskId);

        return query.Where(artifact => taskIds.Contains(artifact.ServerTaskId));
    }

    /// <summary>
    /// Same subquery approach as for releases, but over runbook runs taken from the given snapshot.
    /// </summary>
    IQueryable<Model.ServerTasks.Artifact> RegardRunbookSnapshot(IQueryable<Model.ServerTasks.Artifact> query, string runbookSnapshotId)
    {
        var taskIds = runbookRunDocumentStore.Query()
            .Where(r => r.RunbookSnapshotId == runbookSnapshotId)
            .Select(r => r.TaskId);

        return query.Where(artifact => taskIds.Contains(artifact.ServerTaskId));
    }
    
    /// <summary>
    /// Each prefix is derived by KeyCreation from the table name that the provider gives for the
    /// document type.
    /// </summary>
    string GetPrefix<TDocument>() where TDocument : Octopus.Data.Model.IId<object>
        => KeyCreation.GetPrefixFor<TDocument>(tableNameProvider.GetTableNameFor<TDocument>());
}
