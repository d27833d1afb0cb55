/*
 * Builds Octokit clients that target the GitHub base URL and product header read from the app
 * configuration repository. Requests are routed through the Octopus HTTP client handler. Every
 * client creation reads the configuration again and builds a new connection, so configuration
 * changes take effect on the next call. Connections start with anonymous credentials, and
 * authentication comes from the Credentials set on the client. A token-based overload wraps the
 * secret value in Octokit token credentials.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Model.GitHub;
using Octopus.Data.Model;
using Octopus.Core.Http;

namespace Octopus.Core.Features.GitHub;

public class GitHubClientFactory : IGitHubClientFactory
{
    private readonly IGitHubAppConfigurationRepository configurationRepository;
    private readonly IOctopusHttpClientFactory octopusHttpClientFactory;

    public GitHubClientFactory(IGitHubAppConfigurationRepository configurationRepository, IOctopusHttpClientFactory octopusHttpClientFactory)
    {
        this.octopusHttpClientFactory = octopusHttpClientFactory;
        this.configurationRepository = configurationRepository;
    }

    public async Task<IConnection> CreateGitHubConnection(CancellationToken cancellationToken)
    {
        var url = await configurationRepository.GetGitHubUrl(cancellationToken);
        // The connection's credential store is anonymous, so authentication depends entirely on
        // the client-level Credentials assigned in CreateGitHubClient.
        return new Connection(new ProductHeaderValue(await configurationRepository.GetGitHubHeaderValue(cancellationToken)), new Uri(url),
            new Octokit.Internal.InMemoryCredentialStore(Credentials.Anonymous), new Octokit.Internal.HttpClientAdapter(() => octopusHttpClientFactory.HttpClientHandler),
            new Octokit.Internal.SimpleJsonSerializer());
    }

    public async Task<IGitHubClient> CreateGitHubClient(SensitiveString token, CancellationToken cancellationToken)
    {
        // Octokit treats a single-string Credentials as token authentication, so the unwrapped
        // secret is sent as a bearer-style token.
        return await CreateGitHubClient(new Credentials(token.Value), cancellationToken);
    }

    public async Task<IGitHubClient> CreateGitHubClient(Credentials credentials, CancellationToken cancellationToken)
    {
        return new GitHubClient(await CreateGitHubConnection(cancellationToken))
        {
            Credentials = credentials
        };
    }
}
