/*
 * Exposes a GET endpoint for the account named in the route that sends
 * SearchGitHubRepositoriesForAccountRequest to the mediator and returns a PaginatedCollection of
 * GitHubRepositoryResponse items.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class SearchGitHubRepositoriesForAccountController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public SearchGitHubRepositoriesForAccountController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// It returns the same PaginatedCollection&lt;GitHubRepositoryResponse&gt; type as
        /// GetGitHubRepositoriesForInstallationController, so repository lists from both endpoints
        /// share one response shape.
        /// </summary>
        [HttpGet("github/search/{accountName}/repositories")]
        public async Task<PaginatedCollection<GitHubRepositoryResponse>> SearchGitHubRepositoriesForAccount([IgnoreBindParameter] SearchGitHubRepositoriesForAccountRequest request,
            CancellationToken cancellationToken) =>
            await mediator.Request<SearchGitHubRepositoriesForAccountRequest, PaginatedCollection<GitHubRepositoryResponse>>(request, cancellationToken);
    }
}
