/*
 * Builds the relative request paths used to call a remote GitHub App service, covering instance
 * registration, user authorization and tokens, connection management and installation links. Every
 * path is returned without a leading slash. Redirect URIs and code challenge values are
 * URL-encoded with HttpUtility.UrlEncode.
 */
using System.Web;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.Routes;

public static class GitHubAppRoutes
{
    public static string RegisterInstance()
        => $"api/instances";

    public static string DeregisterInstance()
        => $"api/instances/deregister";

    public static string GetAppAuthorizationUrl(string redirectUri, string? codeChallenge, string? codeChallengeMethod)
    {
        var query = $"redirectUri={HttpUtility.UrlEncode(redirectUri)}";

        if (codeChallenge is not null)
        {
            query += $"&CodeChallenge={HttpUtility.UrlEncode(codeChallenge)}";
        }

        if (codeChallengeMethod is not null)
        {
            query += $"&CodeChallengeMethod={HttpUtility.UrlEncode(codeChallengeMethod)}";
        }

        return $"api/users/app/authorize-url?{query}";
    }
    
    public static string GetAppTokenForCode()
        => $"api/users/app/token";

    public static string RefreshAppToken()
        => $"api/users/app/refresh-token";
    
    
    /// <summary>
    /// GetConnection and ModifyConnection produce the same path from the connection's external id
    /// value, which is inserted without encoding.
    /// </summary>
    public static string GetConnection(GitHubAppExternalConnectionId connectionId)
        => $"api/instances/connections/{connectionId.Value}";
    
    public static string CreateConnection()
        => $"api/instances/connections";
    
    public static string ModifyConnection(GitHubAppExternalConnectionId connectionId)
        => $"api/instances/connections/{connectionId.Value}";
    
    public static string CreateConnectionToken(GitHubAppExternalConnectionId connectionId)
        => $"api/instances/connections/{connectionId.Value}/token";

    public static string Installation(string redirectUri)
        => $"api/accounts/install-url?redirectUri={HttpUtility.UrlEncode(redirectUri)}";
}
