/*
 * Lists the GitHub App installations visible to the current user, optionally leaving out those
 * already tied to a stored connection. The installations come from a user-scoped client, and
 * ToResponseInstallation converts each to the shared GitHubAppInstallation shape.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub
{
    public class GetGitHubAppInstallationsForUserRequestHandler : IHandleRequest<GetGitHubAppInstallationsForUserRequest, GetGitHubAppInstallationsForUserResponse>
    {
        readonly IGitHubAppService gitHubAppService;
        readonly IReadOnlyDocumentStore<GitHubAppConnection, Octopus.Core.Features.GitHub.MessageContracts.GitHubAppConnectionId> connectionStore;

        public GetGitHubAppInstallationsForUserRequestHandler(
            IGitHubAppService gitHubAppService,
            IReadOnlyDocumentStore<GitHubAppConnection, Octopus.Core.Features.GitHub.MessageContracts.GitHubAppConnectionId> connectionStore)
        {
            this.gitHubAppService = gitHubAppService;
            this.connectionStore = connectionStore;
        }

        public async Task<GetGitHubAppInstallationsForUserResponse> Handle(GetGitHubAppInstallationsForUserRequest request, CancellationToken cancellationToken)
        {
            var client = await gitHubAppService.GetUserClient(cancellationToken);
            var installationsResponse = await client.GitHubApps.GetAllInstallationsForCurrentUser();

            // Only an explicit true filters; any other value returns every installation the user
            // can see.
            if (request.ExcludeConnected == true)
            {
                // Loads the installation id of every stored connection with no paging, so the
                // filter checks against all of them.
                var connectedInstallationIds = await connectionStore.Query().Select(x => x.InstallationId).ToListAsync(cancellationToken);
                return new GetGitHubAppInstallationsForUserResponse(installationsResponse.Installations
                                                                    // Filter out the already connected installations
                                                                    .Where(x => !connectedInstallationIds.Contains(x.Id.ToString().ToGitHubAppInstallationId()))
                                                                    .Select(ToResponseInstallation)
                                                                    .ToList());
            }

            return new GetGitHubAppInstallationsForUserResponse(installationsResponse.Installations.Select(ToResponseInstallation).ToList());
        }

        /// <summary>
        /// Octokit ids are numeric and are carried here as strings. AllRepositories is true only
        /// when the repository selection is All, so an installation limited to selected
        /// repositories maps to false.
        /// </summary>
        static GitHubAppInstallation ToResponseInstallation(Installation installation)
        {
            return new GitHubAppInstallation(
                installation.Id.ToString(),
                installation.Account.Id.ToString(),
                installation.Account.Login,
                installation.Account.AvatarUrl,
                installation.TargetType.Value.ToAccountTypeString(),
                installation.RepositorySelection.Value == InstallationRepositorySelection.All
            );
        }
    }
}
