/*
 * Exposes one POST endpoint under a project's git path. It forwards the bound
 * ConvertProjectRunbooksToGitCommand to the mediator and returns the mediator's response unchanged
 * as the body. Nothing here catches exceptions, so a failure from the mediator reaches the
 * caller's error handling.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Projects;

public class ConvertProjectRunbooksToGitController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public ConvertProjectRunbooksToGitController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("projects/{projectId}/git/migrate-runbooks")]
    public async Task<ConvertProjectRunbooksToGitResponse> ConvertProjectRunbooksToGit(ConvertProjectRunbooksToGitCommand command,
        CancellationToken token)
    {
        return await mediator.Do(command, token);
    }
}
