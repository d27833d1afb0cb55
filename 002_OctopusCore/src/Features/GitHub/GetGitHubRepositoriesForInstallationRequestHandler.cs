/*
 * Lists the repositories a GitHub App installation exposes to the current user, one page at a
 * time. The handler checks that the feature is enabled, parses the installation id, and gets a
 * user-scoped client from the token service. It converts skip and take into Octokit paging options
 * before calling GitHub. The returned repositories are mapped to response objects and paired with
 * GitHub's total count, so the paging metadata covers the full set and not just this page.
 */
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octokit;
using Octopus.Core.Features.GitHub.Settings;

namespace Octopus.Core.Features.GitHub;

public class GetGitHubRepositoriesForInstallationRequestHandler(IGitHubAppUserTokenService gitHubAppUserTokenService, IGitHubAppSettings gitHubAppSettings) : IHandleRequest<GetGitHubRepositoriesForInstallationRequest, PaginatedCollection<GitHubRepositoryResponse>>
{
    private readonly IGitHubAppUserTokenService gitHubAppUserTokenService = gitHubAppUserTokenService;
    private readonly IGitHubAppSettings gitHubAppSettings = gitHubAppSettings;

    public async Task<PaginatedCollection<GitHubRepositoryResponse>> Handle(GetGitHubRepositoriesForInstallationRequest request, CancellationToken cancellationToken)
    {
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        var repositoriesResponse = await GetRepositoriesForInstallation(request.InstallationId, request.Skip, request.Take, cancellationToken);

        return repositoriesResponse.Repositories.Select(GitHubResponseMapper.ToGitHubRepositoryResponse)
            .ToArray()
            .ToPaginatedCollection(request.Take, repositoriesResponse.TotalCount);
    }

    private async Task<RepositoriesResponse> GetRepositoriesForInstallation(string installationId, int skip, int take, CancellationToken cancellationToken)
    {
        // The id arrives as a string but Octokit needs a long; for example "12ab" fails to parse
        // and becomes a domain error before any GitHub call.
        if (!long.TryParse(installationId, out var longInstallationId))
        {
            throw new DomainException($"'{installationId}' is not a valid GitHub App installation id");
        }

        var userClient = await gitHubAppUserTokenService.GetUserClient(cancellationToken);

        try
        {
            var allRepositoriesForCurrentUser = await userClient.GitHubApps.Installation.GetAllRepositoriesForCurrentUser(
                longInstallationId,
                OctokitApiOptionsConverter.FromSkipAndTake(skip, take));
            return allRepositoriesForCurrentUser;
        }
        catch (NotFoundException e)
        {
            // GitHub's 404 becomes the application's not-found error, with the Octokit exception
            // kept as the inner cause.
            throw new EntityNotFoundException($"No GitHub App installation with id '{longInstallationId}' could be found", e);
        }
    }
}
