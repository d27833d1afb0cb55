using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.PlatformHub.Bff
{
    /// <summary>
    /// Lists the hub repository tags through GetPlatformHubTagsRequest, so the front end gets the
    /// same filter, paging and permission checks as the API.
    /// </summary>
    public class GetPlatformHubTagsBffRequestHandler(IMediator mediator) : IHandleRequest<GetPlatformHubTagsBffRequest, GetPlatformHubTagsBffResponse>
    {
        public async Task<GetPlatformHubTagsBffResponse> Handle(GetPlatformHubTagsBffRequest request, CancellationToken cancellationToken)
        {
            var tags = await mediator.Request(new GetPlatformHubTagsRequest
            {
                SearchByName = request.SearchByName,
                Skip = request.Skip,
                Take = request.Take
            }, cancellationToken);
            return new GetPlatformHubTagsBffResponse(tags);
        }
    }
}
