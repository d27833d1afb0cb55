/*
 * Answers the mediator request for every icon by wrapping what the injected loader returns in a
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Icons.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Icons;

public class GetAllIconsRequestHandler : IHandleRequest<GetAllIconsRequest, GetAllIconsResponse>
{
    private readonly IIconLoader iconLoader;

    public GetAllIconsRequestHandler(IIconLoader iconLoader)
    {
        this.iconLoader = iconLoader;
    }

    public async Task<GetAllIconsResponse> Handle(GetAllIconsRequest request, CancellationToken cancellationToken)
    {
        // The loader call is synchronous, so Task.FromResult only adapts its result to the async
        // handler signature and nothing is actually awaited.
        return await Task.FromResult(new GetAllIconsResponse(iconLoader.GetAllIcons()));
    }
}
