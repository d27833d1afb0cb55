/*
 * Gives the front end tag sets across all spaces in one call. The bound request goes straight to
 * the mediator, and its response is returned unchanged. The controller derives from
 * SystemScopedBffController rather than a space-scoped base.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.TagSets.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Api.Features;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.TagSets.Bff
{
    public class GetAllTagSetsAcrossAllSpacesBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetAllTagSetsAcrossAllSpacesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tagSets")]
        public async Task<GetAllTagSetsAcrossAllSpacesBffResponse> GetAllTagSetsAcrossAllSpacesBff(
            [StringDelimitedByCommaSupportEnabled(nameof(GetAllTagSetsAcrossAllSpacesBffRequest.Scopes))]
            GetAllTagSetsAcrossAllSpacesBffRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request<GetAllTagSetsAcrossAllSpacesBffRequest, GetAllTagSetsAcrossAllSpacesBffResponse>(request, cancellationToken);
        }
    }
}
