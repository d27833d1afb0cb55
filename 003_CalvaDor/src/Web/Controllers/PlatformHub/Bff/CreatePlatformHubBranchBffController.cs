/*
 * Exposes a POST endpoint that passes a branch-creation command to the mediator and returns the
 * resulting git branch resource wrapped in a CreatedResult with an empty location; the controller
 * itself does no validation or git work.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.PlatformHub.Bff;

public class CreatePlatformHubBranchBffController : SystemScopedBffController
{
    readonly IMediator mediator;
    
    public CreatePlatformHubBranchBffController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("platformhub/branches")]
    public async Task<CreatedResult<GitBranchResource>> CreatePlatformHubBranchBff(CreatePlatformHubBranchBffCommand command, CancellationToken cancellationToken)
    {
        // ASP.NET Core supplies this token and signals it when the client aborts, so forwarding it
        // lets the handler stop early.
        var response = await mediator.Do(command, cancellationToken);
        return new CreatedResult<GitBranchResource>(string.Empty, response.Resource);
    }
}
