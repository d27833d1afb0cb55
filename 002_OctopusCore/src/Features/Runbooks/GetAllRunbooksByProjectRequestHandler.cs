/*
 * Answers the older request for runbooks by project. It first enforces the endpoint's deprecation,
 * then queries runbooks filtered by runbook ids and project ids, sorts them by name and maps each
 * to a resource using the canonical tag name mapper.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deprecations.GetAllRunBooksByProjectV1EndpointDeprecation;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.RunbookMappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.Runbooks
{
    public class GetAllRunbooksByProjectRequestHandler : IHandleRequest<GetAllRunbooksByProjectRequest, GetAllRunbooksByProjectResponse>
    {
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly GetAllRunbooksByProjectV1EndpointDeprecation deprecation;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetAllRunbooksByProjectRequestHandler(
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            GetAllRunbooksByProjectV1EndpointDeprecation deprecation,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.runbookDocumentStore = runbookDocumentStore;
            this.deprecation = deprecation;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<GetAllRunbooksByProjectResponse> Handle(
            GetAllRunbooksByProjectRequest request,
            CancellationToken cancellationToken)
        {
            // If Enforce throws, the request stops before any query is run.
            await deprecation.Enforce(request, cancellationToken);

            var queryable = runbookDocumentStore.Query()
                .FilterByRunbookIds(request.Ids)
                .FilterByProjectIds(request.ProjectIds.Append(request.ProjectId).ToArray())
                .OrderBy(r => r.Name);

            return new GetAllRunbooksByProjectResponse(
                (await queryable.ToListAsync(cancellationToken))
                .Select(r => r.ToRunbookResource(canonicalTagNameMapper))
                .ToArray());
        }
    }
}
