/*
 * Fetches one space by the id in the route. The bound request goes to the mediator, and only the
 * response's Resource is returned, so the body is the SpaceResource itself with no response
 * wrapper.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Controllers.Spaces;

public class GetSpaceByIdController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetSpaceByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("spaces/{id}")]
    public async Task<SpaceResource> GetSpaceById(GetSpaceByIdRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return response.Resource;
    }
}
