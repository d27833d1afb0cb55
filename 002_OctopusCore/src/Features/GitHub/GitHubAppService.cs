/*
 * Supplies GitHub API clients and access tokens for two kinds of credential: tokens tied to a
 * GitHub app connection, and tokens tied to the current Octopus user. A connection token is read
 * from its connection document and reused until it expires. After that, a new one is created
 * through the app client, which is built from the registration id the registration service
 * returns, and the new token is saved back. A user token is looked up by the principal's user id
 * and refreshed through the same app client once it is no longer valid. It is then stored with
 * fresh GitHub user details inside a unit of work. Store reads and writes made outside a unit of
 * work are each wrapped in the shared persistence lock, and a failed user refresh can delete the
 * token so the user must authorize again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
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

namespace Octopus.Core.Features.GitHub
{
    public class GitHubAppService : IGitHubAppService
    {
        readonly IGitHubAppRegistrationService registrationService;
        /// <summary>
        /// Builds an app client for a given registration id; it is called afresh on each request,
        /// and nothing here caches the result.
        /// </summary>
        readonly Func<GitHubAppRegistrationId, IGitHubAppClient> gitHubAppClientFactory;
        readonly IGitHubClientFactory gitHubClientFactory;
        readonly IOctopusPrincipalProvider principalProvider;
        readonly IClock clock;
        readonly IDocumentStore<GitHubAppToken, GitHubAppTokenId> tokenStore;
        readonly IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore;
        readonly IDocumentStore<User, UserId> userStore;
        readonly IPersistenceConcurrencyLock persistenceLock;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ILogger logger;

        public GitHubAppService(IGitHubAppRegistrationService registrationService,
            Func<GitHubAppRegistrationId, IGitHubAppClient> gitHubAppClientFactory,
            IGitHubClientFactory gitHubClientFactory,
            IOctopusPrincipalProvider principalProvider,
            IClock clock,
            IDocumentStore<GitHubAppToken, GitHubAppTokenId> tokenStore,
            IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> connectionStore,
            IDocumentStore<User, UserId> userStore,
            IPersistenceConcurrencyLock persistenceLock,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ILogger logger)
        {
            this.registrationService = registrationService;
            this.gitHubAppClientFactory = gitHubAppClientFactory;
            this.principalProvider = principalProvider;
            this.clock = clock;
            this.tokenStore = tokenStore;
            this.connectionStore = connectionStore;
            this.userStore = userStore;
            this.persistenceLock = persistenceLock;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.logger = logger;
            this.gitHubClientFactory = gitHubClientFactory;
        }

        public async Task<IGitHubAppClient> GetGitHubWebAppClient(CancellationToken cancellationToken)
        {
            var appRegistrationId = await registrationService.GetOrRegisterInstance(cancellationToken);

            return gitHubAppClientFactory(appRegistrationId);
        }

        public async Task<IGitHubClient> GetConnectionClient(GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
        {
            var token = await GetConnectionToken(connectionId, cancellationToken);
            var client = await gitHubClientFactory.CreateGitHubClient(token, cancellationToken);
            return client;
        }

        public async Task<SensitiveString> GetConnectionToken(GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
        {
            return await GetConnectionTokenInternal(connectionStore, connectionId, cancellationToken);
        }

        /// <summary>
        /// Same path as GetConnectionToken, except the connection is read through the store's
        /// AsSystemRunner view rather than the plain store.
        /// </summary>
        public async Task<SensitiveString> GetConnectionTokenUnrestricted(GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
        {
            return await GetConnectionTokenInternal(connectionStore.AsSystemRunner(), connectionId, cancellationToken);
        }

        async Task<SensitiveString> GetConnectionTokenInternal(IDocumentStore<GitHubAppConnection, GitHubAppConnectionId> store, GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
        {
            GitHubAppConnection connection;
            // The lock covers only the read; the expiry check and any refresh run after it is
            // released.
            using (await persistenceLock.AcquireAsync(cancellationToken))
            {
                connection = await store.GetAsync(connectionId, cancellationToken);
            }

            // The stored token is reused only when both the token and its expiry are set and the
            // clock has not passed the expiry; at exactly the expiry instant it is still returned.
            if (connection.Token != null && connection.TokenExpiry != null && clock.GetUtcTime() <= connection.TokenExpiry)
            {
                return connection.Token;
            }

            return await RefreshConnectionToken(connection, cancellationToken);
        }

        public async Task<SensitiveString> RefreshConnectionToken(GitHubAppConnection connection, CancellationToken cancellationToken)
        {
            var client = await GetGitHubWebAppClient(cancellationToken);
            var response = await client.CreateTokenForConnection(connection.ExternalConnectionId, cancellationToken);
            var newToken = response.Token.ToSensitiveString();
            // The response gives expiry as Unix seconds; FromUnixTimeSeconds turns it into an
            // offset-zero DateTimeOffset.
            var newTokenExpiry = DateTimeOffset.FromUnixTimeSeconds(response.TokenExpiry);

            // The connection passed in is changed in memory first and is then written through the
            // system-runner store, whichever store it was originally read from.
            connection.RefreshToken(newToken, newTokenExpiry);
            using (await persistenceLock.AcquireAsync(cancellationToken))
            {
                await connectionStore.AsSystemRunner().Update(connection, cancellationToken);
            }

            return newToken;
        }

        public async Task<IGitHubClient> GetUserClient(CancellationToken cancellationToken)
        {
            var token = await GetUserToken(cancellationToken);
            var client = await gitHubClientFactory.CreateGitHubClient(token, cancellationToken);
            return client;
        }

        public async Task<GitHubAppToken> GetCurrentUserToken(CancellationToken cancellationToken)
        {
            var userId = principalProvider.UserId;

            GitHubAppToken token;
            using (await persistenceLock.AcquireAsync(cancellationToken))
            {
                // The query results are listed before SingleOrDefault runs: none gives null, and
                // more than one token for the user makes SingleOrDefault throw.
                token = (await tokenStore.Query().Where(t => t.UserId == userId).ToListAsync(cancellationToken)).SingleOrDefault();
            }

            if (token != null)
            {
                return token;
            }

            // Every path past this point throws; the user is loaded only to choose the message, so
            // service accounts are told they cannot authorize at all.
            using (await persistenceLock.AcquireAsync(cancellationToken))
            {
                var user = await userStore.GetAsync(principalProvider.UserId, cancellationToken);

                if (user.IsService)
                {
                    throw new DomainException("There is no valid GitHub token for the current user. Service accounts cannot authorize with GitHub.");
                }
                throw new DomainException($"There is no valid GitHub token for the current user. Authorize to continue.");
            }
        }

        public async Task<SensitiveString> GetUserToken(CancellationToken cancellationToken)
        {
            var currentToken = await GetCurrentUserToken(cancellationToken);
            // An invalid token goes to a refresh with clearOnFailure set, so a token that can no
            // longer be refreshed is removed from the store.
            if (currentToken.IsValid(clock))
            {
                return currentToken.Token;
            }

            return await RefreshUserToken(currentToken, cancellationToken, true);
        }

        /// <summary>
        /// Exchanges the stored refresh token for a new access and refresh token pair, fetches user
        /// details with the new token, and saves everything in one unit of work.
        /// </summary>
        public async Task<SensitiveString> RefreshUserToken(GitHubAppToken token, CancellationToken cancellationToken, bool clearOnFailure = false)
        {
            // When the refresh token itself can no longer be used, the stored token is optionally
            // deleted and the caller gets a GitHubAppException.
            if (!token.CanBeRefreshed(clock))
            {
                if (clearOnFailure)
                {
                    await ClearToken(token, cancellationToken);
                }

                throw new GitHubAppException("The GitHub refresh token for the current user has expired. Reauthorized to continue.");
            }

            var client = await GetGitHubWebAppClient(cancellationToken);

            RefreshAppTokenResponse refreshedToken;
            try
            {
                refreshedToken = await client.RefreshAppToken(token.RefreshToken, cancellationToken);
            }
            catch (GitHubAppException e)
            {
                // Only an AuthorizationFailed error clears the token; any other failure is
                // rethrown and leaves the stored token untouched.
                if (e.ErrorCode == GitHubAppErrorCodes.AuthorizationFailed)
                {
                    if (clearOnFailure)
                    {
                        await ClearToken(token, cancellationToken);
                    }
                }

                throw;
            }

            var newToken = refreshedToken.Token.ToSensitiveString();
            var newTokenExpiry = DateTimeOffset.FromUnixTimeSeconds(refreshedToken.TokenExpiry);
            var newRefreshToken = refreshedToken.RefreshToken.ToSensitiveString();
            var newRefreshTokenExpiry = DateTimeOffset.FromUnixTimeSeconds(refreshedToken.RefreshTokenExpiry);

            // GetUserDetails returns null instead of throwing, so a failed lookup still lets the
            // refresh be saved, and null is passed on to ChangeUserDetails.
            var userDetails = await GetUserDetails(newToken, cancellationToken);

            await unitOfWorkExecutor.Execute<IDocumentStore<GitHubAppToken, GitHubAppTokenId>>(async (store, ct) =>
            {
                // The update is applied to the copy loaded by the unit of work's store, not to the
                // instance the caller passed in.
                var tokenToUpdate = await store.GetAsync(token.Id, ct); // Reload the token within the unit of work
                tokenToUpdate.Refresh(newToken, newTokenExpiry, newRefreshToken, newRefreshTokenExpiry);
                tokenToUpdate.ChangeUserDetails(userDetails);
                await store.Update(tokenToUpdate, ct);
            }, cancellationToken, nameof(RefreshUserToken));

            return newToken;
        }

        public async Task<GitHubUserDetails?> GetUserDetails(SensitiveString userToken, CancellationToken cancellationToken)
        {
            try
            {
                var client = await gitHubClientFactory.CreateGitHubClient(userToken, cancellationToken);
                // Both requests are started before either is awaited, so the two GitHub calls run
                // at the same time.
                var userTask = client.User.Current();
                var emailsTask = client.User.Email.GetAll();
                var user = await userTask;
                var emails = await emailsTask;
                var committerEmail = GetCommitterEmail(emails);
                return new GitHubUserDetails(user.Login, user.Name, committerEmail, user.AvatarUrl);
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Failed to update the cached user details for user {UserId}", principalProvider.UserId);
                return null;
            }
        }

        string? GetCommitterEmail(IReadOnlyCollection<EmailAddress> emailAddresses)
        {
            var publicPrimaryEmail = emailAddresses.Where(e => e.Primary).FirstOrDefault(e => e.Visibility == EmailVisibility.Public);
            var noReplyEmail = emailAddresses.Where(e => e.Email.EndsWith("@users.noreply.github.com", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (publicPrimaryEmail?.Visibility == EmailVisibility.Public)
            {
                return publicPrimaryEmail.Email;
            }

            if (noReplyEmail != null)
            {
                return noReplyEmail.Email;
            }

            return null;
        }

        /// <summary>
        /// Deletes the current user's stored token if there is one; with none it does nothing.
        /// </summary>
        public async Task ClearUserToken(CancellationToken cancellationToken)
        {
            var userId = principalProvider.UserId;

            GitHubAppToken? token;
            using (await persistenceLock.AcquireAsync(cancellationToken))
            {
                token = (await tokenStore.Query().Where(t => t.UserId == userId).ToListAsync(cancellationToken)).SingleOrDefault();
            }

            if (token != null)
            {
                await ClearToken(token, cancellationToken);
            }
        }

        /// <summary>
        /// Removal runs in its own unit of work. Errors are logged and not rethrown, so callers
        /// such as RefreshUserToken still go on to throw their own exception.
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
}
