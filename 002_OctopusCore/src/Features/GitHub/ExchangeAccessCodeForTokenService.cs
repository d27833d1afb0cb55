/*
 * Exchanges a GitHub App authorization code for an access token and a refresh token, and stores
 * them against the current user. ExchangeCode first checks that the app can be used. When the PKCE
 * toggle is on, it loads the stored code verifier and passes it with the code to the web app
 * client. It then converts the returned expiries and either creates the user's single token record
 * or refreshes the existing one, attaching user details fetched with the new token. The verifier
 * is removed only after the record is written, so a failure at any earlier step leaves it in
 * place.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.AppClientContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Security.Pkce;
using Octopus.Core.Persistence;
using Octopus.Core.Security;
using Octopus.Core.Security.Pkce;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.GitHub.Settings;

namespace Octopus.Core.Features.GitHub;

public class ExchangeAccessCodeForTokenService : IExchangeAccessCodeForTokenService
{
    readonly IGitHubWebAppClientProvider gitHubWebAppClientProvider;
    readonly IGitHubAppSettings gitHubAppSettings;
    readonly IGitHubAppUserTokenService gitHubAppUserTokenService;
    readonly IOctopusPrincipalProvider principalProvider;
    readonly IDocumentStore<GitHubAppToken, GitHubAppTokenId> tokenRepository;
    readonly IPkceCodeVerifierRepository pkceCodeVerifierRepository;
    readonly GitHubAppPkceFeatureToggle gitHubAppPkceFeatureToggle;

    public ExchangeAccessCodeForTokenService(
        IGitHubAppSettings gitHubAppSettings,
        IGitHubAppUserTokenService gitHubAppUserTokenService,
        IGitHubWebAppClientProvider gitHubWebAppClientProvider,
        IOctopusPrincipalProvider principalProvider,
        IDocumentStore<GitHubAppToken, GitHubAppTokenId> tokenRepository,
        IPkceCodeVerifierRepository pkceCodeVerifierRepository,
        GitHubAppPkceFeatureToggle gitHubAppPkceFeatureToggle)
    {
        this.gitHubWebAppClientProvider = gitHubWebAppClientProvider;
        this.gitHubAppSettings = gitHubAppSettings;
        this.gitHubAppUserTokenService = gitHubAppUserTokenService;
        this.principalProvider = principalProvider;
        this.tokenRepository = tokenRepository;
        this.pkceCodeVerifierRepository = pkceCodeVerifierRepository;
        this.gitHubAppPkceFeatureToggle = gitHubAppPkceFeatureToggle;
    }

    public async Task<GitHubAppToken> ExchangeCode(string accessCode, CancellationToken cancellationToken)
    {
        // Throws EntityNotFoundException when the GitHub App cannot be used, before any repository
        // or GitHub call is made.
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
            throw new EntityNotFoundException();
        
        // When the toggle is off, codeVerifier stays null and is still passed to
        // GetAppTokenForCode.
        string? codeVerifier = null;
        if (await gitHubAppPkceFeatureToggle.IsEnabled(cancellationToken))
            codeVerifier = await pkceCodeVerifierRepository.Get(PkceAuthorizationServer.GitHub, cancellationToken);

        var response = await (await gitHubWebAppClientProvider.GetGitHubWebAppClient(cancellationToken)).GetAppTokenForCode(accessCode, codeVerifier, cancellationToken);

        var appToken = response.Token.ToSensitiveString();
        // Both expiries arrive as Unix seconds and are read as UTC offsets; for example, 3600
        // becomes one hour after the epoch.
        var appTokenExpiry = DateTimeOffset.FromUnixTimeSeconds(response.TokenExpiry);
        var appRefreshToken = response.RefreshToken.ToSensitiveString();
        var appRefreshTokenExpiry = DateTimeOffset.FromUnixTimeSeconds(response.RefreshTokenExpiry);
        
        var userId = principalProvider.UserId;
        // Looked up before GitHub user details are fetched, but both are needed before deciding
        // between Add and Update.
        var token = await GetTokenForUser(userId, cancellationToken);
            
        // Uses the newly issued token; if this call throws, nothing has been stored yet.
        var userDetails = await gitHubAppUserTokenService.GetUserDetails(appToken, cancellationToken);

        if (token == null)
        {
            token = GitHubAppToken.Create(
                userId,
                appToken,
                appTokenExpiry, 
                appRefreshToken,
                appRefreshTokenExpiry);
            token.ChangeUserDetails(userDetails);
            await tokenRepository.Add(token, cancellationToken);
        }
        else
        {
            // Refreshing the existing record keeps a single token per user, which GetTokenForUser
            // relies on.
            token.Refresh(appToken, appTokenExpiry, appRefreshToken, appRefreshTokenExpiry);
            token.ChangeUserDetails(userDetails);
            await tokenRepository.Update(token, cancellationToken);
        }

        // The toggle is read again here rather than reusing the earlier result.
        if (await gitHubAppPkceFeatureToggle.IsEnabled(cancellationToken))
            await pkceCodeVerifierRepository.Remove(PkceAuthorizationServer.GitHub, cancellationToken);

        return token;
    }

    /// <summary>
    /// Returns null when the user has no token. SingleOrDefault throws InvalidOperationException if
    /// the query finds two or more, so ExchangeCode fails for a user with duplicate records.
    /// </summary>
    async Task<GitHubAppToken?> GetTokenForUser(UserId userId, CancellationToken cancellationToken)
    {
        var tokens = await tokenRepository.Query()
            .Where(t => t.UserId == userId)
            .ToListAsync(cancellationToken);
        return tokens.SingleOrDefault();
    }
}
