/*
 * Works out the name and email to put on a commit made by the current user. For GitHub App
 * connections it first reads them from the user's stored GitHub App token. It then looks up the
 * user record when either value is still null or blank.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Security;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Git.Metadata;

public class GitAuthorProvider : IGitAuthorProvider
{
    readonly IOctopusPrincipalProvider principalProvider;
    readonly IDocumentStore<User, UserId> userDocumentStore;
    readonly IDocumentStore<GitHubAppToken, GitHubAppTokenId> gitHubAppTokenDocumentStore;

    public GitAuthorProvider(
        IOctopusPrincipalProvider principalProvider,
        IDocumentStore<User, UserId> userDocumentStore,
        IDocumentStore<GitHubAppToken, GitHubAppTokenId> gitHubAppTokenDocumentStore)
    {
        this.principalProvider = principalProvider;
        this.userDocumentStore = userDocumentStore;
        this.gitHubAppTokenDocumentStore = gitHubAppTokenDocumentStore;
    }

    public async Task<CommitAuthor> GetAuthorDetails(GitRepositoryConnectionType connectionType, CancellationToken cancellationToken)
    {
        var userId = principalProvider.UserId;

        string? name = null;
        string? primaryEmail = null;

        if (connectionType == GitRepositoryConnectionType.GitHubApp)
        {
            // Github App uses the name and email attached to the GitHub App.
            var gitHubAppToken = (await gitHubAppTokenDocumentStore
                .Query()
                .Where(t => t.UserId == userId)
                .ToListAsync(cancellationToken))
                .SingleOrDefault();

            // The query is materialised before SingleOrDefault, so more than one token for the
            // user throws, and none leaves both values null.
            if (gitHubAppToken != null)
            {
                name = gitHubAppToken.Name;
                primaryEmail = gitHubAppToken.PrimaryEmail?.Value;
            }
        }

        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(primaryEmail))
        {
            // Reached for every non-GitHub App connection, and for a GitHub App connection whose
            // token lacks either value.
            var user = await userDocumentStore.GetAsync(userId, cancellationToken);

            // ??= only replaces null, so a whitespace name taken from the token is kept; otherwise
            // the display name is used unless it is blank, falling back to the username.
            name ??= !string.IsNullOrWhiteSpace(user.DisplayName)
                ? user.DisplayName
                : user.Username;

            // A blank email address becomes null, so the author can be returned without an email.
            primaryEmail ??= user.EmailAddress.NullIfNullOrWhitespace();
        }

        return new CommitAuthor(name, primaryEmail);
    }
}
