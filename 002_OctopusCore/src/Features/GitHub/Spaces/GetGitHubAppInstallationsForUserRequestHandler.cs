/*
 * Lists the GitHub App installations the current user can see, optionally leaving out those
 * already linked to a stored connection. The user token service supplies an Octokit client, and
 * GitHub returns the installations. Each installation is then mapped to a response item.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.Spaces;

public class GetGitHubAppInstallationsForUserRequestHandler(
    IGitHubAppUserTokenService gitHubAppUserTokenService,
    IReadOnlyDocumentStore<SpaceGitHubAppConnection, GitHubAppConnectionId> connectionStore,
    IGitHubAppSettings gitHubAppSettings)
    : IHandleRequest<GetGitHubAppInstallationsForUserRequest, GetGitHubAppInstallationsForUserResponse>
{
    public async Task<GetGitHubAppInstallationsForUserResponse> Handle(GetGitHubAppInstallationsForUserRequest request, CancellationToken cancellationToken)
    {
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
            throw new EntityNotFoundException();

        var client = await gitHubAppUserTokenService.GetUserClient(cancellationToken);

        var installations = await client.GitHubApps.GetAllInstallationsForCurrentUser();

        // A null ExcludeConnected counts as false, so all installations are returned.
        if (request.ExcludeConnected ?? false)
        {
            // Reads the installation id of every stored connection, unpaged, to filter against.
            var connectedInstallationIds = await connectionStore.Query()
                .Select(x => x.InstallationId)
                .ToListAsync(cancellationToken);

            var nonConnectedInstallations = installations.Installations
                .Where(x => !connectedInstallationIds.Contains(x.Id.ToString().ToGitHubAppInstallationId()));

            return new GetGitHubAppInstallationsForUserResponse(
                nonConnectedInstallations.Select(i => i.ToResponseInstallation()).ToList());
        }

        return new GetGitHubAppInstallationsForUserResponse(installations.Installations.Select(i => i.ToResponseInstallation()).ToList());
    }
}
