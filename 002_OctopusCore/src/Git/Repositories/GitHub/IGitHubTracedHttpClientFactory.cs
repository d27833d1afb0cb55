using System.Net.Http;

namespace Octopus.Core.Git.Repositories.GitHub;

/// <summary>
/// Makes the HTTP clients that talk to GitHub for Git repositories: through the server's proxy
/// settings, each request traced with GitHub's rate-limit headers. The handler is shared by every
/// client, so a caller may build its own client on it.
/// </summary>
public interface IGitHubTracedHttpClientFactory
{
    HttpClientHandler HttpClientHandler { get; }

    HttpClient CreateClient();
}
