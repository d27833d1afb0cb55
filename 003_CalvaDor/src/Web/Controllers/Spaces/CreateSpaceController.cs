/*
 * Creates a space on two routes. Both take the same CreateSpaceCommandV1 and both answer 201
 * Created with the new space's Self link as the location. They differ only in body: the
 * unversioned route returns just the SpaceResource, while the "/v1" route returns the whole
 * CreateSpaceResponseV1.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Controllers.Spaces;

public class CreateSpaceController : SystemScopedApiController
{
    readonly IMediator mediator;

    public CreateSpaceController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("spaces")]
    public async Task<CreatedResult<SpaceResource>> CreateSpace_Legacy(CreateSpaceCommandV1 command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        var spaceResource = response.Space;
        return Created(Url.Content(spaceResource.Links["Self"].ToString()), spaceResource);
    }

    [HttpPost("spaces/v1")]
    public async Task<CreatedResult<CreateSpaceResponseV1>> CreateSpace(CreateSpaceCommandV1 command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        // The location is read from response.Space even though the body is the full response, so
        // both routes produce the same Location header.
        return Created(Url.Content(response.Space.Links["Self"].ToString()), response);
    }
}
