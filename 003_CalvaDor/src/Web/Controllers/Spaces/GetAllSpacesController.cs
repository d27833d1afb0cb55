/*
 * Lists all spaces on "spaces/all": the bound GetAllSpacesRequest is sent to the mediator with the
 * request's cancellation token. Only the response's Spaces collection is returned, typed as
 * IReadOnlyCollection<SpaceResource>, and it is serialized as the body.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Controllers.Spaces;

public class GetAllSpacesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetAllSpacesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("spaces/all")]
    public async Task<IReadOnlyCollection<SpaceResource>> GetAllSpaces(GetAllSpacesRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return response.Spaces;
    }
}
