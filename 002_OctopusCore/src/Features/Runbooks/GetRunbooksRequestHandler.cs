/*
 * Lists runbooks across a space, optionally narrowed to given ids and a partial name. Results are
 * sorted by Name and paged in the store query. Each document is mapped to a RunbookResource with
 * the canonical tag name mapper. The page is then wrapped in a paginated collection tied to the
 * space's runbooks index route.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure;
using Octopus.Core.Mapping.Mappings.RunbookMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.Runbooks
{
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class GetRunbooksRequestHandler : IHandleRequest<GetRunbooksRequest, GetRunbooksResponse>
    {
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetRunbooksRequestHandler(IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.runbookDocumentStore = runbookDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<GetRunbooksResponse> Handle(GetRunbooksRequest request, CancellationToken cancellationToken)
        {
            // Skip and take come from the request's own paging values and are used both for the
            // query and for the collection.
            var (skip, take) = request.GetPaginationValues();

            // The query filters only by runbook ids and partial name, with no project filter. It
            // returns the page and the total match count together.
            var (documents, totalResults) = await runbookDocumentStore.Query()
                .FilterByRunbookIds(request.Ids)
                .FilterByPartialName(request.PartialName)
                .OrderBy(x => x.Name)
                .ToListWithCountAsync(skip: skip, take: take, cancellationToken: cancellationToken);

            var resources = documents.Select(r => r.ToRunbookResource(canonicalTagNameMapper));

            var routes = Route.Api.ForSpace(request.SpaceId);

            // The whole request object is passed to ToPaginatedCollection as its final argument.
            var response = new GetRunbooksResponse(resources.ToPaginatedCollection(
                routes.Runbooks.Index,
                skip,
                take,
                totalResults,
                request));

            return response;
        }
    }
}
