/*
 * Produces a GitHub app client for this instance's app registration. It gets the registration id
 * from GetOrRegisterInstance and passes that id to an injected factory that builds the client.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub;

public class GitHubWebAppClientProvider : IGitHubWebAppClientProvider
{
    readonly IGitHubAppRegistrationService registrationService;
    readonly Func<GitHubAppRegistrationId, IGitHubAppClient> gitHubAppClientFactory;

    public GitHubWebAppClientProvider(IGitHubAppRegistrationService registrationService, Func<GitHubAppRegistrationId, IGitHubAppClient> gitHubAppClientFactory)
    {
        this.registrationService = registrationService;
        this.gitHubAppClientFactory = gitHubAppClientFactory;
    }

    public async Task<IGitHubAppClient> GetGitHubWebAppClient(CancellationToken cancellationToken)
    {
        // Each call fetches the registration id again and builds a new client, because nothing is
        // cached in this class.
        var registrationId = await registrationService.GetOrRegisterInstance(cancellationToken);
        return gitHubAppClientFactory(registrationId);
    }
}
