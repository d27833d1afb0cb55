/*
 * Fetches one tag set by the {id} route value through the mediator and returns the response's
 * Resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.TagSets.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.TagSets
{
    public class GetTagSetByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetTagSetByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tagsets/{id}")]
        public async Task<TagSetResource> GetTagSetById(GetTagSetByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetTagSetByIdRequest, GetTagSetByIdResponse>(request, cancellationToken);
            // No lookup check is made here; what an unknown id yields is left to the handler.
            return response.Resource;
        }
    }
}
