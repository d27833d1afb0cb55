/*
 * Serves a GET for one project group by id within a space, returning just the ProjectGroup
 * property of the mediator response.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Controllers;
using Octopus.Core.Resources.Projects;

namespace CalvaDor.Web.Controllers.ProjectGroups;

public class GetProjectGroupByIdController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetProjectGroupByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Unwrapping the response makes the body the project group resource itself, not the response
    /// object.
    /// </summary>
    [HttpGet("projectgroups/{id}")]
    public async Task<ProjectGroupResource> GetProjectGroupById(GetProjectGroupByIdRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetProjectGroupByIdRequest, GetProjectGroupByIdResponse>(request, cancellationToken)).ProjectGroup;
}
