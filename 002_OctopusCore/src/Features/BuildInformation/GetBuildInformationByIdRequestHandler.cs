/*
 * Loads one stored build information record by its id and returns it mapped, always with work
 * items included.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuildInformation;
using Octopus.Core.Features.BuildInformation.MessageContracts;
using Octopus.Core.Model.Packages;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.BuildInformation
{
    public class GetBuildInformationByIdRequestHandler : IHandleRequest<GetBuildInformationByIdRequest, GetBuildInformationByIdResponse>
    {
        readonly IReadOnlyDocumentStore<BuildInformationPersistenceModel, string> store;
        readonly IOctopusBuildInformationMapper resourceMapper;

        public GetBuildInformationByIdRequestHandler(IReadOnlyDocumentStore<BuildInformationPersistenceModel, string> store,
                                                     IOctopusBuildInformationMapper resourceMapper)
        {
            this.store = store;
            this.resourceMapper = resourceMapper;
        }

        public async Task<GetBuildInformationByIdResponse> Handle(GetBuildInformationByIdRequest request, CancellationToken cancellationToken)
        {
            // The whole record is fetched by key, with no package or version filters like the list
            // handler's.
            var persistenceModel = await store.GetAsync(request.Id.Value, cancellationToken);
            // Passing true makes the mapper include work items, which the list handler does only
            // on request.
            return new GetBuildInformationByIdResponse(resourceMapper.Map(persistenceModel, true));
        }
    }
}
