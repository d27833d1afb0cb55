/*
 * Lists every library variable set that matches the request's content type and id filters, sorted
 * by name. The matching sets are mapped to resources and returned as a single array. Unlike the
 * paged listing handler, this one returns all matches in one response rather than a page.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using Octopus.Core.Extensions;
using Octopus.Core.Features.LibraryVariableSets.Mapping;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.LibraryVariableSets
{
    class GetAllLibraryVariableSetsRequestHandler : IHandleRequest<GetAllLibraryVariableSetsRequest, GetAllLibraryVariableSetsResponse>
    {
        readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetStore;

        public GetAllLibraryVariableSetsRequestHandler(IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetStore)
        {
            this.libraryVariableSetStore = libraryVariableSetStore;
        }

        public async Task<GetAllLibraryVariableSetsResponse> Handle(GetAllLibraryVariableSetsRequest request, CancellationToken cancellationToken)
        {
            // The filter extensions are applied to the query before it runs, and the results are
            // ordered by Name. The whole matching list is then loaded in one call.
            var items = await libraryVariableSetStore.Query()
                                               .FilterByContentType(request.ContentType)
                                               .FilterByIds(request.Ids)
                                               .OrderBy(x => x.Name)
                                               .ToListAsync(cancellationToken);
            
            // Each stored set is converted with the same ToLibraryVariableSetResource mapping that
            // the create and get-by-id handlers use.
            var resources = items.Select((LibraryVariableSet l) => l.ToLibraryVariableSetResource());

            return new GetAllLibraryVariableSetsResponse(resources.ToArray());
        }
    }
}
