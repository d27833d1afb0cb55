/*
 * Deletes a space by id on two routes that bind the same DeleteSpaceCommand. The unversioned route
 * awaits the mediator and discards its result, sending no body. The "/v1" route returns the
 * mediator's DeleteSpaceResponse as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.Web.Controllers.Spaces;

public class DeleteSpaceController : SystemScopedApiController
{
    readonly IMediator mediator;

    public DeleteSpaceController(Extensibility.Mediator.IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpDelete("spaces/{id}")]
    public async Task DeleteSpace_Legacy(DeleteSpaceCommand command, CancellationToken cancellationToken)
    {
        await mediator.Do(command, cancellationToken);
    }

    [HttpDelete("spaces/{id}/v1")]
    public async Task<DeleteSpaceResponse> DeleteSpace(DeleteSpaceCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
