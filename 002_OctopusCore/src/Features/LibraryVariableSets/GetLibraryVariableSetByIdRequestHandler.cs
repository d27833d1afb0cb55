/*
 * Loads one library variable set from the read-only document store by the request's id. It returns
 * the set mapped to a resource.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using Octopus.Core.Features.LibraryVariableSets.Mapping;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.LibraryVariableSets
{
    public class GetLibraryVariableSetByIdRequestHandler : IHandleRequest<GetLibraryVariableSetByIdRequest, GetLibraryVariableSetByIdResponse>
    {
        readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSets;

        public GetLibraryVariableSetByIdRequestHandler(IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSets)
        {
            this.libraryVariableSets = libraryVariableSets;
        }

        public async Task<GetLibraryVariableSetByIdResponse> Handle(GetLibraryVariableSetByIdRequest request, CancellationToken cancellationToken)
        {
            // The request's typed id is unwrapped with Value because the store is keyed by string.
            var model = await libraryVariableSets.GetAsync(request.Id.Value, cancellationToken);
            return new GetLibraryVariableSetByIdResponse(model.ToLibraryVariableSetResource());
        }
    }
}
