/*
 * Supplies GitHub App tokens as Git username/password credentials, pairing a fixed username with
 * the token value. Read credentials come from the connection token service for the stored
 * connection id, using the unrestricted call when the instance was built with isUnrestricted.
 * Write credentials come from the user token service whatever the connection or flag. Each kind is
 * fetched once per instance and cached in its own field.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Git.Credentials;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Git.Authentication;

public class GitHubRepositoryGitCredential : IRepositoryGitCredential
{
    const string StaticUsername = "PAT";
    readonly GitHubAppConnectionId connectionId;
    readonly IGitHubAppConnectionTokenService<SpaceGitHubAppConnection> service;
    readonly IGitHubAppUserTokenService userTokenService;
    readonly bool isUnrestricted;
    /// <summary>
    /// The two caches are separate, so fetching a read credential never fills the write one. Both
    /// stay null if a token call throws, and the next call retries.
    /// </summary>
    RepositoryUsernameAndPassword? cachedReadCredential;
    RepositoryUsernameAndPassword? cachedWriteCredential;

    public GitRepositoryConnectionType ConnectionType => GitRepositoryConnectionType.GitHubAppUser;

    public GitHubRepositoryGitCredential(
        GitHubAppConnectionId connectionId,
        IGitHubAppConnectionTokenService<SpaceGitHubAppConnection> service,
        IGitHubAppUserTokenService userTokenService,
        bool isUnrestricted = false)
    {
        this.connectionId = connectionId;
        this.service = service;
        this.userTokenService = userTokenService;
        this.isUnrestricted = isUnrestricted;
    }

    /// <summary>
    /// The uri argument is not used, so the cached token is returned for any URI passed later.
    /// </summary>
    public async Task<RepositoryUsernameAndPassword> GetReadCredential(Uri uri, CancellationToken cancellationToken)
    {
        if (cachedReadCredential is null)
        {
            var token = isUnrestricted
                ? await service.GetConnectionTokenUnrestricted(connectionId, cancellationToken)
                : await service.GetConnectionToken(connectionId, cancellationToken);
            cachedReadCredential = new RepositoryUsernameAndPassword(StaticUsername, token.Value);
        }

        return cachedReadCredential;
    }

    public async Task<RepositoryUsernameAndPassword> GetWriteCredential(Uri uri, CancellationToken cancellationToken)
    {
        if (cachedWriteCredential is null)
        {
            // Uses neither connectionId nor isUnrestricted; only the user token service decides
            // this token.
            var token = await userTokenService.GetUserToken(cancellationToken);
            cachedWriteCredential = new RepositoryUsernameAndPassword(StaticUsername, token.Value);
        }

        return cachedWriteCredential;
    }
}
