/*
 * Returns tag sets matching the bound filters through the mediator, wrapped as a
 * ResourceCollection rather than the bare array of the /all route.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.TagSets
{
    public class GetTagSetsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetTagSetsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tagsets")]
        public async Task<ResourceCollection<TagSetResource>> GetTagSets(
            [StringDelimitedByCommaSupportEnabled(nameof(GetTagSetsRequest.Scopes), nameof(GetTagSetsRequest.Types), nameof(GetTagSetsRequest.Ids))]
            GetTagSetsRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetTagSetsRequest, GetTagSetsResponse>(request, cancellationToken);
            return response.Resources;
        }
    }
}
