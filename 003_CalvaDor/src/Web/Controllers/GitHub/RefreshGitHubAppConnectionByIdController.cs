/*
 * Exposes a POST endpoint on a connection's refresh path that passes
 * RefreshGitHubAppConnectionByIdCommand to the mediator's Do call and returns the response
 * unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub;

[ExperimentalApi]
public class RefreshGitHubAppConnectionByIdController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public RefreshGitHubAppConnectionByIdController(IMediator mediator) =>
        this.mediator = mediator;

    /// <summary>
    /// The refresh sub-path keeps this POST apart from the other verbs on github/connections/{id},
    /// and the request-abort token is passed on to the handler.
    /// </summary>
    [HttpPost("github/connections/{id}/refresh")]
    public async Task<RefreshGitHubAppConnectionByIdResponse> RefreshGitHubAppConnectionById([IgnoreBindParameter] RefreshGitHubAppConnectionByIdCommand command,
        CancellationToken cancellationToken) => await mediator.Do<RefreshGitHubAppConnectionByIdCommand, RefreshGitHubAppConnectionByIdResponse>(command, cancellationToken);
}
