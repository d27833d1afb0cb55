/*
 * Accepts a POST on a project's git/convert path and binds the request into a
 * ConvertProjectToVersionControlledCommand. It sends the command through the mediator and returns
 * the response unchanged. No exception is caught here, so mediator failures propagate out of the
 * action.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Projects;

public class ConvertProjectToVersionControlledController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public ConvertProjectToVersionControlledController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("projects/{projectId}/git/convert")]
    public async Task<ConvertProjectToVersionControlledResponse> ConvertProjectToVersionControlled(ConvertProjectToVersionControlledCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
