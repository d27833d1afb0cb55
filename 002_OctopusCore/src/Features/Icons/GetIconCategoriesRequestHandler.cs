/*
 * Answers a categories request with the icon loader's category map, which is parsed from an
 * embedded JSON resource on first use.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Icons.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Icons
{
    public class GetIconCategoriesRequestHandler : IHandleRequest<GetIconCategoriesRequest, GetIconCategoriesResponse>
    {
        private readonly IIconLoader iconLoader;

        public GetIconCategoriesRequestHandler(IIconLoader iconLoader)
        {
            this.iconLoader = iconLoader;
        }

        public async Task<GetIconCategoriesResponse> Handle(GetIconCategoriesRequest request, CancellationToken cancellationToken)
        {
            // The work is synchronous; Task.FromResult only wraps the dictionary, so awaiting it
            // completes at once.
            return await Task.FromResult(new GetIconCategoriesResponse(iconLoader.GetCategories()));
        }
    }
}
