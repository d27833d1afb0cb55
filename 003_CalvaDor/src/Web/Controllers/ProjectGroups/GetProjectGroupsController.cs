/*
 * Serves a GET for project groups in a space, with an Ids property bound from comma-delimited
 * input, returning the ProjectGroups collection from the mediator response.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Controllers;
using CalvaDor.Web.Infrastructure.Binders;
using Octopus.Core.Resources.Projects;

namespace CalvaDor.Web.Controllers.ProjectGroups;

public class GetProjectGroupsController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetProjectGroupsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Unlike projectgroups/all, this returns a ResourceCollection rather than a plain array and
    /// enables comma-delimited binding for Ids.
    /// </summary>
    [HttpGet("projectgroups")]
    public async Task<ResourceCollection<ProjectGroupResource>> GetProjectGroups([StringDelimitedByCommaSupportEnabled("Ids")] GetProjectGroupsRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetProjectGroupsRequest, GetProjectGroupsResponse>(request, cancellationToken)).ProjectGroups;
}
