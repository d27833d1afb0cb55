/*
 * Serves a GET for the space's project groups as a plain array, unwrapped from the mediator
 * response.
 */
#nullable enable
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Controllers;
using Octopus.Core.Resources.Projects;

namespace CalvaDor.Web.Controllers.ProjectGroups;

public class GetAllProjectGroupsController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public GetAllProjectGroupsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This cache attribute is tied to the ProjectGroup model type, unlike the runbook task runs
    /// endpoint, which names no types.
    /// </summary>
    [HttpGet("projectgroups/all")]
    [DataVersionCacheEnabled(typeof(ProjectGroup))]
    public async Task<ProjectGroupResource[]> GetAllProjectGroups(GetAllProjectGroupsRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetAllProjectGroupsRequest, GetAllProjectGroupsResponse>(request, cancellationToken)).ProjectGroups;
}
