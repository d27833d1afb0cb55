/*
 * Supplies GitHub credentials for the signed-in Octopus user. It looks up their stored app token,
 * refreshes it through the web app client when it has expired, and deletes it when it can no
 * longer be renewed. GetUserClient calls GetUserToken, which calls GetCurrentUserToken and may
 * fall through to RefreshUserToken. A refresh exchanges the refresh token, fetches profile details
 * with the new access token, and writes both back in one unit of work. Token lookups by user id
 * run only while the persistence lock is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.AppClientContracts;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Security;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;
using Serilog;
using User = Octopus.Core.Model.Users.User;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppUserTokenService : IGitHubAppUserTokenService
{
    IGitHubClientFactory gitHubClientFactory;
    IGitHubWebAppClientProvider gitHubWebAppClientProvider;
    IOctopusPrincipalProvider principalProvider;
    IClock clock;
    IDocumentStore<GitHubAppToken, GitHubAppTokenId> tokenStore;
    IDocumentStore<User, UserId> userStore;
    IPersistenceConcurrencyLock persistenceLock;
    IUnitOfWorkExecutor unitOfWorkExecutor;
    ILogger logger;

    public GitHubAppUserTokenService(IGitHubClientFactory gitHubClientFactory, IGitHubWebAppClientProvider gitHubWebAppClientProvider, IOctopusPrincipalProvider principalProvider, IClock clock,
        IDocumentStore<GitHubAppToken, GitHubAppTokenId> tokenStore, IDocumentStore<User, UserId> userStore, IPersistenceConcurrencyLock persistenceLock, IUnitOfWorkExecutor unitOfWorkExecutor,
        ILogger logger)
    {
        this.gitHubClientFactory = gitHubClientFactory;
        this.gitHubWebAppClientProvider = gitHubWebAppClientProvider;
        this.principalProvider = principalProvider;
        this.clock = clock;
        this.tokenStore = tokenStore;
        this.userStore = userStore;
        this.persistenceLock = persistenceLock;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.logger = logger;
    }

    public async Task<IGitHubClient> GetUserClient(CancellationToken cancellationToken)
    {
        // The token may have been refreshed and persisted before the client is built, so callers
        // always get a client with a usable token or an exception.
        var token = await GetUserToken(cancellationToken);
        return await gitHubClientFactory.CreateGitHubClient(token, cancellationToken);
    }

    public async Task<GitHubAppToken> GetCurrentUserToken(CancellationToken cancellationToken)
    {
        var userId = principalProvider.UserId;
        GitHubAppToken? token;
        // The lock covers only the query. SingleOrDefault throws if more than one token document
        // matches the user, and returns null when none does.
        using (await persistenceLock.AcquireAsync(cancellationToken))
        {
            token = (await tokenStore.Query().Where(t => t.UserId == userId).ToListAsync(cancellationToken)).SingleOrDefault();
        }

        if (token is null)
        {
            // If we don't have a token we should check if the user is a service account.
            // If it is we want to provide a nicer error message
            User user;
            using (await persistenceLock.AcquireAsync(cancellationToken))
            {
                user = await userStore.GetAsync(principalProvider.UserId, cancellationToken);
            }

            // This check could be done on the client but it is safer to include it here
            if (user.IsService)
                throw new DomainException("There is no valid GitHub token for the current user. Service accounts cannot authorize with GitHub.");

            throw new DomainException("There is no valid GitHub token for the current user. Authorize to continue.");
        }

        return token;
    }

    public async Task<SensitiveString> GetUserToken(CancellationToken cancellationToken)
    {
        var token = await GetCurrentUserToken(cancellationToken);
        // A valid token returns without any network call. Otherwise it is refreshed with
        // clearOnFailure set, so a dead token is deleted and the next call raises the "Authorize
        // to continue" error instead of retrying it.
        if (token.IsValid(clock)) return token.Token;

        // the token could have expired, so we try and refresh it
        return await RefreshUserToken(token, cancellationToken, true);
    }

    /// <summary>
    /// clearOnFailure defaults to false, so callers passing a token directly keep it stored even
    /// when it cannot be renewed.
    /// </summary>
    public async Task<SensitiveString> RefreshUserToken(GitHubAppToken token, CancellationToken cancellationToken, bool clearOnFailure = false)
    {
        // If the token can't be refreshed, then we need to re-login
        if (!token.CanBeRefreshed(clock))
        {
            // The token is removed before throwing, so a later GetCurrentUserToken finds no token
            // and reports the authorize message.
            if (clearOnFailure)
                await ClearToken(token, cancellationToken);

            throw new GitHubAppException("The GitHub refresh token for the current user has expired. Reauthorized to continue.");
        }

        var gitHubApp = await gitHubWebAppClientProvider.GetGitHubWebAppClient(cancellationToken);
        RefreshAppTokenResponse refreshedToken;
        try
        {
            refreshedToken = await gitHubApp.RefreshAppToken(token.RefreshToken, cancellationToken);
        }
        catch (GitHubAppException ex)
        {
            // Only an authorization failure deletes the token. Other errors leave it stored so a
            // later call can retry, and the bare throw keeps the original stack.
            if (ex.ErrorCode == GitHubAppErrorCodes.AuthorizationFailed)
            {
                if (clearOnFailure)
                    await ClearToken(token, cancellationToken);
            }

            throw;
        }

        var newToken = refreshedToken.Token.ToSensitiveString();
        // Both expiry fields are read as seconds since the Unix epoch. For example, 3600 becomes
        // one hour after 1970-01-01 UTC.
        var newTokenExpiry = DateTimeOffset.FromUnixTimeSeconds(refreshedToken.TokenExpiry);
        var newRefreshToken = refreshedToken.RefreshToken.ToSensitiveString();
        var newRefreshTokenExpiry = DateTimeOffset.FromUnixTimeSeconds(refreshedToken.RefreshTokenExpiry);

        // GetUserDetails returns null instead of throwing, so a failed profile fetch still lets
        // the refreshed token be saved, with null details passed to ChangeUserDetails.
        var userDetails = await GetUserDetails(newToken, cancellationToken);

        await unitOfWorkExecutor.Execute<IDocumentStore<GitHubAppToken, GitHubAppTokenId>>(async (store, ct) =>
        {
            // The document is re-read by id inside the unit of work's own store instead of reusing
            // the passed instance. The refresh is applied to the currently persisted copy.
            var x = await store.GetAsync(token.Id, ct);
            x.Refresh(newToken, newTokenExpiry, newRefreshToken, newRefreshTokenExpiry);
            x.ChangeUserDetails(userDetails);
            await store.Update(x, ct);
        }, cancellationToken, nameof(RefreshUserToken));

        return newToken;
    }

    public async Task<GitHubUserDetails?> GetUserDetails(SensitiveString userToken, CancellationToken cancellationToken)
    {
        try
        {
            var githubClient = await gitHubClientFactory.CreateGitHubClient(userToken, cancellationToken);
            // Both requests are started before either is awaited, so the profile and email lookups
            // run concurrently.
            var userTask = githubClient.User.Current();
            var emailsTask = githubClient.User.Email.GetAll();

            var user = await userTask;
            var emails = await emailsTask;

            var committerEmail = GetCommitterEmail(emails);

            return new GitHubUserDetails(user.Login, user.Name, committerEmail, user.AvatarUrl);
        }
        catch (Exception ex)
        {
            // Every failure, including one from a single task, is logged and mapped to null.
            logger.Error(ex, "Failed to update the cached user details for user {UserId}", principalProvider.UserId);
            return null;
        }
    }

    // If possible we want to use the user's primary email address when it is public.
    // If not we fall back to the GitHub noreply address.
    // If we still can't find an email just return null.
    private string? GetCommitterEmail(IReadOnlyCollection<EmailAddress> emailAddresses)
    {
        // The primary address is used only when its visibility is explicitly Public. For example,
        // a private primary plus a noreply address yields the noreply one, and neither yields
        // null.
        var publicEmailAddress = emailAddresses.Where(e => e.Primary).FirstOrDefault();
        var privateEmailAddress = emailAddresses.Where(e => e.Email.EndsWith("@users.noreply.github.com", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (publicEmailAddress is not null && publicEmailAddress.Visibility is not null && publicEmailAddress.Visibility == EmailVisibility.Public)
        {
            return publicEmailAddress.Email;
        }

        if (privateEmailAddress is not null)
        {
            return privateEmailAddress.Email;
        }

        return null;
    }

    public async Task ClearUserToken(CancellationToken cancellationToken)
    {
        var userId = principalProvider.UserId;
        GitHubAppToken? token;
        using (await persistenceLock.AcquireAsync(cancellationToken))
        {
            token = (await tokenStore.Query().Where(t => t.UserId == userId).ToListAsync(cancellationToken)).SingleOrDefault();
        }

        // No stored token means there is nothing to clear, and the call succeeds silently.
        if (token is not null)
            await ClearToken(token, cancellationToken);
    }

    /// <summary>
    /// Errors are logged, not thrown, so a throw after ClearToken in RefreshUserToken still
    /// surfaces the original failure.
    /// </summary>
    async Task ClearToken(GitHubAppToken token, CancellationToken cancellationToken)
    {
        try
        {
            await unitOfWorkExecutor.Execute<IDocumentStore<GitHubAppToken, GitHubAppTokenId>>(async (store, ct) =>
            {
                await store.Remove(token, ct, true);
            }, cancellationToken, nameof(ClearToken));
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to clear GitHub token for user {UserId}", token.UserId);
        }
    }
}
