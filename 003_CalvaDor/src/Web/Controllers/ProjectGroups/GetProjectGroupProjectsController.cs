/*
 * Serves a GET for the projects of one project group by id, returning the Projects collection from
 * the mediator response.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Controllers;

namespace CalvaDor.Web.Controllers.ProjectGroups;

public class GetProjectGroupProjectsController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetProjectGroupProjectsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The result is a ResourceCollection of ProjectResource, so the body carries the collection
    /// wrapper, not a bare array.
    /// </summary>
    [HttpGet("projectgroups/{id}/projects")]
    public async Task<ResourceCollection<ProjectResource>> GetProjectGroupProjects(GetProjectGroupProjectsRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetProjectGroupProjectsRequest, GetProjectGroupProjectsResponse>(request, cancellationToken)).Projects;
}
