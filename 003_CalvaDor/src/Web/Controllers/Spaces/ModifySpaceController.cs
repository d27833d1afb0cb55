/*
 * Updates a space with a PUT on its id route. The bound ModifySpaceCommandV1 goes through the
 * mediator's Do, and only the updated Space from the response is returned, not the response object
 * itself.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Controllers.Spaces;

public class ModifySpaceController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifySpaceController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("spaces/{id}")]
    public async Task<SpaceResource> ModifySpace(ModifySpaceCommandV1 command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        return response.Space;
    }
}
