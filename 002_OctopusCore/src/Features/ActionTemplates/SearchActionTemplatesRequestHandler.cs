/*
 * Answers the older template search request by converting it to SearchActionTemplatesRequestV2. It
 * copies SpaceId and Type, sends the new request through the mediator, and wraps the
 * ActionTemplates that come back in the older response type.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates
{
    public class SearchActionTemplatesRequestHandler : IHandleRequest<SearchActionTemplatesRequest, SearchActionTemplatesResponse>
    {
        readonly IMediator mediator;

        public SearchActionTemplatesRequestHandler(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public async Task<SearchActionTemplatesResponse> Handle(SearchActionTemplatesRequest request, CancellationToken cancellationToken)
        {
            // Only SpaceId and Type are carried over. Any other fields of the V2 request keep
            // their defaults.
            var requestV2 = new SearchActionTemplatesRequestV2(request.SpaceId) { Type = request.Type };
            var responseV2 = await mediator.Request<SearchActionTemplatesRequestV2, SearchActionTemplatesResponseV2>(requestV2, cancellationToken);
            return new SearchActionTemplatesResponse(responseV2.ActionTemplates);
        }
    }
}
