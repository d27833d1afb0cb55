/*
 * Returns the space's tag sets, narrowed by Scopes, as a plain array through the mediator. Only
 * Resources from the response is passed back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.TagSets
{
    public class GetAllTagSetsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllTagSetsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tagsets/all")]
        [DataVersionCacheEnabled(typeof(TagSet))]
        public async Task<TagSetResource[]> GetAllTagSets(
            [StringDelimitedByCommaSupportEnabled(nameof(GetAllTagSetsRequest.Scopes))]
            GetAllTagSetsRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetAllTagSetsRequest, GetAllTagSetsResponse>(request, cancellationToken);
            return response.Resources;
        }
    }
}
