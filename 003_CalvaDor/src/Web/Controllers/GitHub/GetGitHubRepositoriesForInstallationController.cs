/*
 * Exposes a system-scoped GET endpoint that returns a PaginatedCollection of
 * GitHubRepositoryResponse items for an installation, obtained by sending
 * GetGitHubRepositoriesForInstallationRequest through the mediator.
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
    public class GetGitHubRepositoriesForInstallationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetGitHubRepositoriesForInstallationController(IMediator mediator) =>
            this.mediator = mediator;

        /// <summary>
        /// GetGitHubRepositoriesForInstallationSpaceScopedController declares the identical route
        /// template, and the two differ only in base class and response type, so weigh any change
        /// to this route against that controller.
        /// </summary>
        [HttpGet("github/installations/{installationId}/repositories")]
        public async Task<PaginatedCollection<GitHubRepositoryResponse>> GetGitHubRepositoriesForInstallation([IgnoreBindParameter] GetGitHubRepositoriesForInstallationRequest request,
            CancellationToken cancellationToken) =>
            await mediator.Request<GetGitHubRepositoriesForInstallationRequest, PaginatedCollection<GitHubRepositoryResponse>>(request, cancellationToken);
    }
}
