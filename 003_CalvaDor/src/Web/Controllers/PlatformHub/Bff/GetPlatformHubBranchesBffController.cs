/*
 * Lists Git branches for the SystemScopedBffController layer at platformhub/branches. The bound
 * GetPlatformHubBranchesBffRequest is sent to the mediator, and only the GitBranchItems collection
 * of the response is returned.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.PlatformHub.Bff;

public class GetPlatformHubBranchesBffController : SystemScopedBffController
{
    readonly IMediator mediator;

    public GetPlatformHubBranchesBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("platformhub/branches")]
    public async Task<PaginatedCollection<GitBranchResource>> GetPlatformHubBranchesBff(GetPlatformHubBranchesBffRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetPlatformHubBranchesBffRequest, GetPlatformHubBranchesBffResponse>(request, cancellationToken);
        // Unwrapping here makes the HTTP body the PaginatedCollection of GitBranchResource itself
        // rather than the response object that holds it.
        return response.GitBranchItems;
    }
}
