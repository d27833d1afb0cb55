/*
 * Confirms that the redirect URI sent after a GitHub App installation update points back at this
 * server, and returns it unchanged. It checks first that the GitHub App can be used. Next it
 * requires an absolute URI. That URI must then sit under the configured server base URL, unless
 * both hosts are localhost.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppInstallationUpdatedCommandHandler :
    IHandleCommand<GitHubAppInstallationUpdatedCommand, GitHubAppInstallationUpdatedResponse>
{
    readonly IServerUrlConfiguration serverUrlConfiguration;
    readonly IGitHubAppSettings gitHubAppSettings;

    public GitHubAppInstallationUpdatedCommandHandler(IServerUrlConfiguration serverUrlConfiguration,
        IGitHubAppSettings gitHubAppSettings)
    {
        this.serverUrlConfiguration = serverUrlConfiguration;
        this.gitHubAppSettings = gitHubAppSettings;
    }

    public async Task<GitHubAppInstallationUpdatedResponse> Handle(
        GitHubAppInstallationUpdatedCommand command, CancellationToken cancellationToken)
    {
        // If the GitHub App can't be used, the handler reports not found before it looks at the
        // URI.
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
            throw new EntityNotFoundException();

        var redirectUri = command.RedirectUri;
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirectUrl))
            throw new DomainException($"Redirect URI '{redirectUri}' is not a valid URI");

        var serverBaseUri = serverUrlConfiguration.BaseUrl;
        var isLocalhost = serverBaseUri.Host.ToLower() == "localhost" &&
                          redirectUrl.Host.ToLower() == "localhost";

        if (!serverBaseUri.IsBaseOf(redirectUrl) && !isLocalhost)
            throw new DomainException(
                $"Redirect URI '{redirectUri}' does not match the URL for this Octopus instance ('{serverBaseUri}')");

        return new GitHubAppInstallationUpdatedResponse(command.RedirectUri);
    }
}
