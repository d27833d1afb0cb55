/*
 * Answers the V2 runbooks-by-project request with no deprecation check. It queries runbooks whose
 * ProjectId equals the request's single ProjectId, narrows them by the requested runbook ids,
 * orders them by name and maps each one to a resource.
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
    public class GetAllRunbooksByProjectRequestV2Handler : IHandleRequest<GetAllRunbooksByProjectRequestV2, GetAllRunbooksByProjectResponseV2>
    {
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetAllRunbooksByProjectRequestV2Handler(
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.runbookDocumentStore = runbookDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<GetAllRunbooksByProjectResponseV2> Handle(
            GetAllRunbooksByProjectRequestV2 request,
            CancellationToken cancellationToken)
        {
            var queryable = runbookDocumentStore.Query()
                .Where(r => r.ProjectId == request.ProjectId)
                .FilterByRunbookIds(request.Ids)
                .OrderBy(r => r.Name);

            return new GetAllRunbooksByProjectResponseV2(
                (await queryable.ToListAsync(cancellationToken))
                .Select(r => r.ToRunbookResource(canonicalTagNameMapper))
                .ToArray());
        }
    }
}
