/*
 * Creates a git branch for the platform hub through the mediator and returns it inside a Created
 * result.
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

public class CreatePlatformHubBranchController : SystemScopedApiController
{
    readonly IMediator mediator;

    public CreatePlatformHubBranchController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/git/branches")]
    public async Task<CreatedResult<GitBranchResource>> CreatePlatformHubBranch(CreatePlatformHubBranchCommand command, CancellationToken cancellationToken)
    {
        var resource = await mediator.Do(command, cancellationToken);

        // The location is an empty string, so no URL for the new branch is given. The parent
        // environment create route, by contrast, builds one.
        return new CreatedResult<GitBranchResource>(string.Empty, resource);
    }
}
