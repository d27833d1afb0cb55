using Octopus.Core.Extensions;
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Features.Tags;
using Octopus.Core.Git;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.RunbookMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Runbooks
{
    using static Octopus.Core.Extensions.DocumentExtensionMethods; // FilterByPartialName stands twice in Octopus.Core.Extensions: this names the fuller one
    /// <summary>
    /// Handles two requests that list a project's runbooks. In the database path, name and tag
    /// filters, ordering and paging are pushed into the document store query, and it returns a
    /// paginated collection with links. In the Git path, every runbook at the resolved ref is
    /// loaded, then filtered, sorted and paged in memory. Both paths first load the project and
    /// reject a request sent to the wrong storage route. Both convert requested tags to canonical
    /// ids before filtering, and both give the canonical tag name mapper to the resource mapping.
    /// </summary>
    public class GetRunbooksForProjectRequestHandler : IHandleRequest<GetRunbooksForProjectInDatabaseRequest, GetRunbooksForProjectInDatabaseResponse>,
        IHandleRequest<GetRunbooksForProjectInGitRequest, GetRunbooksForProjectInGitResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> runbookGitDocumentQuery;
        readonly IGitRefResolver gitRefResolver;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetRunbooksForProjectRequestHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> runbookGitDocumentQuery,
            IGitRefResolver gitRefResolver,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.runbookGitDocumentQuery = runbookGitDocumentQuery;
            this.gitRefResolver = gitRefResolver;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<GetRunbooksForProjectInDatabaseResponse> Handle(GetRunbooksForProjectInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            // This guard must run before querying, so a project whose runbooks live in Git never
            // gets an empty database result.
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            var (skip, take) = request.GetPaginationValues();

            // Filters are applied in order: project, partial name, included tags, excluded tags.
            // Ordering by Name comes before paging so that pages stay stable. ToListWithCountAsync
            // returns the requested page together with the total count of matches.
            var (documents, totalResults) = await runbookDocumentStore.Query()
                .Where(x => x.ProjectId == request.ProjectId)
                .FilterByPartialName(request.PartialName)
                .FilterByRunbookTags(request.RunbookTags.Select(t => t.ToTagCanonicalId()).ToArray())
                .FilterByExcludedRunbookTags(request.ExcludedRunbookTags.Select(t => t.ToTagCanonicalId()).ToArray())
                .AsQueryable()
                .OrderBy(x => x.Name)
                .ToListWithCountAsync(skip: skip, take: take, cancellationToken: cancellationToken);

            var resources = documents.Select(r => r.ToRunbookResource(canonicalTagNameMapper));

            // Route base scoped to the space and the project path, used for the collection's Index
            // link.
            var routes = Route.Api.ForSpace(request.SpaceId).ForProject(request.ProjectId.ToProjectPath());

            // The anonymous object passes the filter values into ToPaginatedCollection alongside
            // skip, take and the total.
            var response = new GetRunbooksForProjectInDatabaseResponse(resources.ToPaginatedCollection(
                routes.Runbooks.Index,
                skip,
                take,
                totalResults,
                new
                {
                    request.PartialName,
                    RunbookTags = request.RunbookTags,
                    request.ExcludedRunbookTags
                }));

            return response;
        }
        
        public async Task<GetRunbooksForProjectInGitResponse> Handle(GetRunbooksForProjectInGitRequest request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            // This is the mirror check: a project stored in the database is rejected on the
            // version-controlled route.
            project.ThrowVersionControlledRouteErrorIfInDatabase();

            var (skip, take) = request.GetPaginationValues();

            // The request's Git ref is resolved for this project before the runbook documents are
            // read at that ref.
            var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);

            // All runbooks at the ref are loaded, and then the same name and tag filters run in
            // memory. The result is sorted by Name and materialised so that its Count can give the
            // total.
            var filteredRunbooks = (await runbookGitDocumentQuery.QueryAsync(project.Id.ToProjectId(), gitRef, cancellationToken))
                .FilterByPartialName(request.PartialName)
                .FilterByRunbookTags(request.RunbookTags.Select(t => t.ToTagCanonicalId()).ToArray())
                .FilterByExcludedRunbookTags(request.ExcludedRunbookTags.Select(t => t.ToTagCanonicalId()).ToArray())
                .OrderBy(x => x.Name)
                .ToList();

            // Paging is done in memory on the sorted list. For example, with skip 30, take 10 and
            // 47 matches, items 31–40 are mapped.
            var resources = filteredRunbooks
                .Skip(skip)
                .Take(take)
                .ToList()
                .Select(r => r.ToRunbookResource(canonicalTagNameMapper));

            // TotalResults is the filtered count before paging (47 in the example), and
            // ItemsPerPage is take. Links come from a new LinkCollection rather than from
            // ToPaginatedCollection.
            var printList = new ResourceCollection<RunbookResource>(resources, new LinkCollection())
            {
                TotalResults = filteredRunbooks.Count,
                ItemsPerPage = take,
            };

            var response = new GetRunbooksForProjectInGitResponse(printList);

            return response;
        }
    }
}
