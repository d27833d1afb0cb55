/*
 * A mediator handler that reads a space GitHub app connection through the generic get service and
 * reshapes the result into the response type.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.Spaces;

public class GetGitHubAppConnectionByIdRequestHandler : IHandleRequest<GetGitHubAppConnectionByIdRequest, GetGitHubAppConnectionByIdResponse>
{
    private readonly IGetGitHubAppConnectionByIdService<SpaceGitHubAppConnection> service;

    public GetGitHubAppConnectionByIdRequestHandler(IGetGitHubAppConnectionByIdService<SpaceGitHubAppConnection> service)
    {
        this.service = service;
    }

    public async Task<GetGitHubAppConnectionByIdResponse> Handle(GetGitHubAppConnectionByIdRequest request, CancellationToken cancellationToken)
    {
        var result = await service.GetConnectionById(request.Id, cancellationToken);
        // SpaceId is taken from the request, not from the service result. The service's
        // UserMessage is exposed as StatusUserMessage. Installation and StatusUserMessage are set
        // through the object initializer rather than the constructor.
        return new GetGitHubAppConnectionByIdResponse(request.SpaceId, result.Id, result.Repositories, result.UnknownRepositories, result.Status)
               {
                   Installation = result.Installation,
                   StatusUserMessage = result.UserMessage
               };
    }
}
