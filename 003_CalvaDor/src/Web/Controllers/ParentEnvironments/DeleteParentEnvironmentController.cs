/*
 * Deletes a parent environment, identified by the id route segment, by passing the bound command
 * to the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Environments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ParentEnvironments;

public class DeleteParentEnvironmentController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public DeleteParentEnvironmentController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpDelete("parentEnvironments/{id}")]
    public async Task DeleteParentEnvironment(DeleteParentEnvironmentCommand command, CancellationToken cancellationToken)
    {
        // The mediator's outcome is awaited but nothing is returned, so success yields no response
        // object, only the status.
        await mediator.Do(command, cancellationToken);
    }
}
