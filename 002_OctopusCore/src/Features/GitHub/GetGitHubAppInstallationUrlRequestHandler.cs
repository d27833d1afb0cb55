/*
 * Produces the web address where a user installs the GitHub App, and answers not-found when the
 * app cannot be used. It first builds the server's own installation callback route from the
 * request's redirect URI. It then asks a web app client for an installation URL that returns
 * there.
 */
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Routes;
using Octopus.Core.Features.GitHub.Settings;

namespace Octopus.Core.Features.GitHub;

internal class GetGitHubAppInstallationUrlRequestHandler(
    IGitHubWebAppClientProvider gitHubWebAppClientProvider,
    Core.Configuration.IServerUrlConfiguration serverUrlConfiguration,
    IGitHubAppSettings gitHubAppSettings) : IHandleRequest<GetGitHubAppInstallationUrlRequest, GetGitHubAppInstallationUrlResponse>
{
    public async Task<GetGitHubAppInstallationUrlResponse> Handle(GetGitHubAppInstallationUrlRequest request, CancellationToken cancellationToken)
    {
        // When the feature is unavailable, the handler reports a missing entity before any client
        // is created.
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        var redirectUri = GitHubServerRoutes.GitHubAppInstallation(serverUrlConfiguration, request.RedirectUri);
        var webAppClient = await gitHubWebAppClientProvider.GetGitHubWebAppClient(cancellationToken);
        var installationUrlResponse = await webAppClient.GetInstallationUrl(redirectUri, cancellationToken);

        return new GetGitHubAppInstallationUrlResponse(installationUrlResponse.Url);
    }
}
