using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.PlatformHub.Bff
{
    /// <summary>
    /// Lists the hub repository branches through GetPlatformHubBranchesRequest, so the front end
    /// gets the same filter, paging and permission checks as the API.
    /// </summary>
    public class GetPlatformHubBranchesBffRequestHandler(IMediator mediator) : IHandleRequest<GetPlatformHubBranchesBffRequest, GetPlatformHubBranchesBffResponse>
    {
        public async Task<GetPlatformHubBranchesBffResponse> Handle(GetPlatformHubBranchesBffRequest request, CancellationToken cancellationToken)
        {
            var branches = await mediator.Request(new GetPlatformHubBranchesRequest
            {
                SearchByName = request.SearchByName,
                Skip = request.Skip,
                Take = request.Take
            }, cancellationToken);
            return new GetPlatformHubBranchesBffResponse(branches);
        }
    }
}
