/*
 * Deletes a project by the id in the route through the mediator. The action returns a plain Task,
 * so a successful call sends no response body, and any result the mediator produces is discarded.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects;

public class DeleteProjectController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public DeleteProjectController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpDelete("projects/{projectId}")]
    public async Task DeleteProject(DeleteProjectCommand command, CancellationToken cancellationToken)
    {
        await mediator.Do(command, cancellationToken);
    }
}
