/*
 * Answers the request for all runbooks, filtered by the request's runbook ids and project ids. It
 * reads through the store's full-table cache view, orders the results by name and maps each one to
 * a resource.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.RunbookMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.Runbooks
{
    class GetAllRunbooksRequestHandler : IHandleRequest<GetAllRunbooksRequest, GetAllRunbooksResponse>
    {
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetAllRunbooksRequestHandler(
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.runbookDocumentStore = runbookDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<GetAllRunbooksResponse> Handle(GetAllRunbooksRequest request, CancellationToken cancellationToken)
        {
            // Unlike the by-project handlers, this query goes through WithFullTableCache, and
            // there is no single ProjectId to add to the project filter.
            var queryable = runbookDocumentStore.WithFullTableCache(null, null).Query()
                .FilterByRunbookIds(request.Ids)
                .FilterByProjectIds(request.ProjectIds)
                .OrderBy(x => x.Name);

            // Mapping runs after ToListAsync, in memory, with the canonical tag name mapper.
            return new GetAllRunbooksResponse((await queryable.ToListAsync(cancellationToken))
                .Select(r => r.ToRunbookResource(canonicalTagNameMapper)).ToArray());
        }
    }
}
