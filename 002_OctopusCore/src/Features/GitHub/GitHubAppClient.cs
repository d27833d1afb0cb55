/*
 * Calls the GitHub App service on behalf of one app registration. Each public method first gets a
 * bearer token from GetToken, then sends one GET, POST or PUT through IGitHubAppHttp to a route
 * from GitHubAppRoutes, and returns the deserialized response. GetToken keeps generated tokens in
 * the injected memory cache, keyed per registration, so repeated calls reuse one token until
 * shortly before it expires. Failures arrive as GitHubAppException from the HTTP layer. Only two
 * methods act on them: one logs the error and one translates a specific error code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.JsonWebTokens;
using Octopus.Core.Features.GitHub.AppClientContracts;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Routes;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model;
using Serilog;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppClient : IGitHubAppClient
{
    /// <summary>
    /// Margin in seconds: a cached token is dropped this long before its JWT expiry, so a token is
    /// not sent just as it lapses.
    /// </summary>
    const int MinimumTokenExpirySeconds = 30;
    readonly GitHubAppRegistrationId registrationId;
    readonly IGitHubAppAuthTokenGenerator tokenGenerator;
    readonly IGitHubAppHttp http;
    readonly IMemoryCache memoryCache;
    readonly ILogger logger;
    /// <summary>
    /// Shared prefix for cache keys. GetToken appends the registration id, so clients for different
    /// registrations sharing one cache keep separate tokens.
    /// </summary>
    static readonly string CacheKey = typeof(GitHubAppClient).FullName!;

    public GitHubAppClient(GitHubAppRegistrationId registrationId, IGitHubAppAuthTokenGenerator tokenGenerator, IGitHubAppHttp http, IMemoryCache memoryCache, ILogger logger)
    {
        this.registrationId = registrationId;
        this.tokenGenerator = tokenGenerator;
        this.http = http;
        this.memoryCache = memoryCache;
        this.logger = logger;
    }

    public async Task<GetAppAuthorizeUrlResponse> GetAppAuthorizeUrl(string redirectUri, string codeChallenge, string codeChallengeMethod, CancellationToken cancellationToken)
    {
        var token = await GetToken(cancellationToken);
        return await http.Get<GetAppAuthorizeUrlResponse>(GitHubAppRoutes.GetAppAuthorizationUrl(redirectUri, codeChallenge, codeChallengeMethod), token, cancellationToken);
    }

    public async Task<GetAppAuthorizeUrlResponse> GetInstallationUrl(string redirectUri, CancellationToken cancellationToken)
    {
        var token = await GetToken(cancellationToken);
        return await http.Get<GetAppAuthorizeUrlResponse>(GitHubAppRoutes.Installation(redirectUri), token, cancellationToken);
    }

    public async Task<GetAppTokenForCodeResponse> GetAppTokenForCode(string code, string codeVerifier, CancellationToken cancellationToken)
    {
        var token = await GetToken(cancellationToken);
        var tokenRequest = new GetAppTokenForCodeRequest(code, codeVerifier);
        try
        {
            return await http.Post<GetAppTokenForCodeResponse>(GitHubAppRoutes.GetAppTokenForCode(), token, tokenRequest, cancellationToken);
        }
        catch (GitHubAppException ex)
        {
            // Logs the service's message and error code. The bare throw then keeps the original
            // exception and its stack trace for the caller.
            logger.Error("GitHub App token exchange failed with error: {GitHubAppErrorMessage} ({GitHubAppErrorCode})", ex.Message, ex.ErrorCode);
            throw;
        }
    }

    public async Task<RefreshAppTokenResponse> RefreshAppToken(SensitiveString refreshToken, CancellationToken cancellationToken)
    {
        var token = await GetToken(cancellationToken);
        // The refresh token is unwrapped to its plain value here because the request body carries
        // it as a string.
        var tokenRequest = new RefreshAppTokenRequest(refreshToken.Value);
        return await http.Post<RefreshAppTokenResponse>(GitHubAppRoutes.RefreshAppToken(), token, tokenRequest, cancellationToken);
    }

    public async Task<GetConnectionResponse> GetConnection(GitHubAppExternalConnectionId connectionId, CancellationToken cancellationToken)
    {
        var token = await GetToken(cancellationToken);
        return await http.Get<GetConnectionResponse>(GitHubAppRoutes.GetConnection(connectionId), token, cancellationToken);
    }

    public async Task<AddConnectionResponse> CreateConnection(GitHubAppInstallationId installationId, string[] repositoryIds, string accessToken, CancellationToken cancellationToken)
    {
        var token = await GetToken(cancellationToken);
        var createConnectionRequest = new AddConnectionRequest(installationId.Value, repositoryIds, accessToken);
        return await http.Post<AddConnectionResponse>(GitHubAppRoutes.CreateConnection(), token, createConnectionRequest, cancellationToken);
    }

    public async Task ModifyConnection(GitHubAppExternalConnectionId connectionId, string[] repositoryIds, string accessToken, CancellationToken cancellationToken)
    {
        var token = await GetToken(cancellationToken);
        var updateConnectionRequest = new ModifyConnectionRequest(repositoryIds, accessToken);
        await http.Put(GitHubAppRoutes.ModifyConnection(connectionId), token, updateConnectionRequest, cancellationToken);
    }

    public async Task<CreateTokenForConnectionResponse> CreateTokenForConnection(GitHubAppExternalConnectionId connectionId, CancellationToken cancellationToken)
    {
        // The try also covers GetToken, so a GitHubAppException raised while getting the app token
        // goes through the same code check.
        try
        {
            var token = await GetToken(cancellationToken);
            return await http.Post<CreateTokenForConnectionResponse>(GitHubAppRoutes.CreateConnectionToken(connectionId), token, cancellationToken);
        }
        catch (GitHubAppException ex)
        {
            // Only NoValidRepositories becomes a DomainException, using the user-facing message
            // when present and the technical message otherwise. Every other code is rethrown
            // unchanged.
            if (ex.ErrorCode == GitHubAppErrorCodes.NoValidRepositories)
            {
                throw new DomainException(ex.UserMessage ?? ex.Message, ex);
            }

            throw;
        }
    }

    /// <summary>
    /// Returns the app token for this registration and generates one on a cache miss. The entry's
    /// absolute expiry is the JWT's ValidTo minus MinimumTokenExpirySeconds. A token valid for ten
    /// minutes is cached for nine minutes thirty seconds, and the next call after that generates a
    /// new one.
    /// </summary>
    async Task<string> GetToken(CancellationToken cancellationToken)
    {
        var cacheKey = $"{CacheKey}-{registrationId.Value}";
        var token = await memoryCache.GetOrCreateAsync(cacheKey, async entry =>
        {
            var token = await tokenGenerator.GenerateAuthenticationToken(registrationId, cancellationToken);
            // The token is parsed only to read its expiry. A string that is not a well-formed JWT
            // makes this constructor throw, so nothing is cached.
            var jwt = new JsonWebToken(token);
            var expiry = new DateTimeOffset(jwt.ValidTo);
            entry.AbsoluteExpiration = expiry.AddSeconds(-MinimumTokenExpirySeconds);

            return token;
        });

        return token!;
    }
}
