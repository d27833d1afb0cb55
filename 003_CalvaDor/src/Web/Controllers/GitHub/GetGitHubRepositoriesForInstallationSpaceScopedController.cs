/*
 * Exposes the space-scoped GET endpoint for an installation's repositories, forwarding
 * GetGitHubRepositoriesForInstallationSpaceScopedRequest to the mediator and returning the
 * handler's response as the body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Controllers;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.GitHub
{
    [ExperimentalApi]
    public class GetGitHubRepositoriesForInstallationSpaceScopedController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GetGitHubRepositoriesForInstallationSpaceScopedController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// Matches the template of GetGitHubRepositoriesForInstallationController, but this
        /// controller derives from SpaceScopedApiController and returns its own response type
        /// instead of PaginatedCollection&lt;GitHubRepositoryResponse&gt;.
        /// </summary>
        [HttpGet("github/installations/{installationId}/repositories")]
        public async Task<GetGitHubRepositoriesForInstallationSpaceScopedResponse> GetGitHubRepositoriesForInstallationSpaceScoped([IgnoreBindParameter] GetGitHubRepositoriesForInstallationSpaceScopedRequest request,
            CancellationToken cancellationToken)
            => await mediator.Request<GetGitHubRepositoriesForInstallationSpaceScopedRequest, GetGitHubRepositoriesForInstallationSpaceScopedResponse>(request, cancellationToken);
    }
}
