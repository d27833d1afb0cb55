/*
 * Exposes a POST endpoint that sends GitHubConnectivityCheckRequest through the mediator and
 * returns GitHubConnectivityCheckResponse, taking its contracts from the issue-tracker namespace
 * rather than the GitHub app one.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.IssueTrackers.GitHub;

namespace CalvaDor.Web.Controllers.GitHub
{
    /// <summary>
    /// Unlike every other controller in this folder, this one carries no ExperimentalApi attribute,
    /// and its route starts with githubissuetracker rather than github.
    /// </summary>
    public class GitHubConnectivityCheckController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GitHubConnectivityCheckController(IMediator mediator) =>
            this.mediator = mediator;

        [HttpPost("githubissuetracker/connectivitycheck")]
        public async Task<GitHubConnectivityCheckResponse> GitHubConnectivityCheck([IgnoreBindParameter] GitHubConnectivityCheckRequest request,
            CancellationToken cancellationToken) => await mediator.Request<GitHubConnectivityCheckRequest, GitHubConnectivityCheckResponse>(request, cancellationToken);
    }
}
