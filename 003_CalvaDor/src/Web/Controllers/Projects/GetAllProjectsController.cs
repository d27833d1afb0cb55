/*
 * Returns the projects the bound request selects as a plain array. It unwraps the Projects field
 * from the mediator's response rather than returning the response object.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Projects;

public class GetAllProjectsController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public GetAllProjectsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/all")]
    public async Task<ProjectResource[]> GetAllProjects([StringDelimitedByCommaSupportEnabled(nameof(GetAllProjectsRequest.Ids))] GetAllProjectsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return response.Projects;
    }
}
