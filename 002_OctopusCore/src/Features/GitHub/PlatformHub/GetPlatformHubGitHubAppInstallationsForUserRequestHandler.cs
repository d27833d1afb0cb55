/*
 * Lists the GitHub App installations visible to the signed-in user, using a client built from that
 * user's token, and converts each to the response shape. When ExcludeConnected is set,
 * installations already stored as PlatformHub connections are dropped by comparing installation
 * ids. The same three gates as the connection list apply first.
 */
using Octokit;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.PlatformHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.PlatformHub;

public class GetPlatformHubGitHubAppInstallationsForUserRequestHandler(
    ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
    IGitHubAppUserTokenService gitHubAppUserTokenService,
    IReadOnlyDocumentStore<PlatformHubGitHubAppConnection, GitHubAppConnectionId> connectionStore,
    IGitHubAppSettings gitHubAppSettings,
    PlatformHubGitHubConnectionsFeatureToggle platformHubGitHubConnectionsFeatureToggle)
    : IHandleRequest<GetPlatformHubGitHubAppInstallationsForUserRequest,
        GetPlatformHubGitHubAppInstallationsForUserResponse>
{
    public async Task<GetPlatformHubGitHubAppInstallationsForUserResponse> Handle(
        GetPlatformHubGitHubAppInstallationsForUserRequest request, CancellationToken cancellationToken)
    {
        if (!await platformHubGitHubConnectionsFeatureToggle.IsEnabled(cancellationToken) ||
            !processTemplatesLicenseChecker.CanUseProcessTemplates() ||
            !await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        var userClient = await gitHubAppUserTokenService.GetUserClient(cancellationToken);
        var installationsResponse = await userClient.GitHubApps.GetAllInstallationsForCurrentUser();

        // A null ExcludeConnected is treated as false, so by default every installation is
        // returned.
        if (request.ExcludeConnected ?? false)
        {
            // Loads the installation id of every stored connection, not just a page, so the filter
            // sees all of them.
            var connectedInstallationIds = await connectionStore.Query().Select(x => x.InstallationId)
                .ToListAsync(cancellationToken);
            // Octokit's installation Id is numeric, so it is turned into a string and then into
            // the stored installation-id type before Contains can compare them. For example,
            // installation 12345 is matched against the id built from "12345".
            return new GetPlatformHubGitHubAppInstallationsForUserResponse(
                installationsResponse.Installations
                    .Where(x =>
                        !connectedInstallationIds.Contains(x.Id.ToString().ToGitHubAppInstallationId()))
                    .Select(i => i.ToResponseInstallation()).ToList());
        }

        return new GetPlatformHubGitHubAppInstallationsForUserResponse(installationsResponse
            .Installations
            .Select(i => i.ToResponseInstallation()).ToList());
    }
}
