/*
 * Creates Azure DevOps pull request clients for URLs whose host is the cloud host. Each client
 * gets a fresh HTTP client that accepts JSON and carries the repository's write credential as
 * Basic authentication.
 */
using System.Net.Http.Headers;
using Octopus.Git.Credentials;
using Octopus.Core.Http;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Git.PullRequests.Vendors.AzureDevOps;

public class AzureDevOpsPullRequestClientFactory : IGitVendorPullRequestClientFactory
{
    readonly IOctopusHttpClientFactory clientFactory;

    public AzureDevOpsPullRequestClientFactory(IOctopusHttpClientFactory clientFactory)
    {
        this.clientFactory = clientFactory;
    }

    public string Name => "Azure DevOps";

    public bool CanHandle(Uri repositoryUri)
    {
        // Only the exact cloud host matches, ignoring case. Any other host, including subdomains,
        // is left to other factories.
        return repositoryUri.Host.Equals(AzureDevOpsPullRequestClient.CloudHost, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<IGitVendorPullRequestClient> Create(Uri repositoryUri, IRepositoryGitCredential credential, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var usernameAndPassword = await credential.GetWriteCredential(repositoryUri, cancellationToken);

        var client = clientFactory.CreateClient();
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // When no credential is returned, the header is skipped and requests go out without
        // authentication.
        usernameAndPassword?.AuthorizeHttpClientUsingBasic(client);

        return new AzureDevOpsPullRequestClient(client, taskLog);
    }
}
