/*
 * Creates a project: the bound command goes to the mediator, and the resulting project resource
 * comes back with HTTP 201 Created.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects;

public class CreateProjectController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public CreateProjectController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("projects")]
    public async Task<CreatedResult<ProjectResource>> CreateProject(CreateProjectCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        var projectResource = response.Project;
        // The Location header is the project's own "Self" link. Url.Content resolves a path
        // starting with "~/" against the app base path and leaves other paths as given.
        return Created(Url.Content(projectResource.Links["Self"].ToString()), projectResource);
    }
}
