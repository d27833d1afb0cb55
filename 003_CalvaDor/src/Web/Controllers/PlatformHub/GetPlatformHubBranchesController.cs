/*
 * Lists the platform hub's git branches by passing the bound request to the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.PlatformHub;

public class GetPlatformHubBranchesController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetPlatformHubBranchesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/git/branches")]
    public async Task<PaginatedCollection<GitBranchResource>> GetPlatformHubBranches(GetPlatformHubBranchesRequest request, CancellationToken cancellationToken)
    {
        // The PaginatedCollection from the mediator is returned as is, with no filtering or
        // reshaping in the controller.
        return await mediator.Request(request, cancellationToken);
    }
}
