/*
 * Creates a parent environment in a space by sending the bound command through the mediator. It
 * answers with a Created result that wraps the mediator's response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.ParentEnvironments;

public class CreateParentEnvironmentController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public CreateParentEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("parentEnvironments")]
    public async Task<CreatedResult<CreateParentEnvironmentResponse>> CreateParentEnvironment(CreateParentEnvironmentCommand command, CancellationToken cancellationToken)
    {
        var resource = await mediator.Do(command, cancellationToken);

        // The location points at the space's collection rather than the new item. For example, a
        // SpaceId of "Spaces-1" gives "~/api/Spaces-1/parentEnvironments".
        return Created($"~/api/{command.SpaceId}/parentEnvironments", resource);
    }
}
