/*
 * Builds absolute URLs on this server's configured base URL for the GitHub app token and
 * installation-updated endpoints. Each URL carries a validated redirect URI as an encoded query
 * value.
 */
using System;
using System.Web;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Exceptions;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.GitHub.Routes;

public static class GitHubServerRoutes
{
    public static string GitHubAppToken(IServerUrlConfiguration serverUrlConfiguration, string redirectUriString)
    {
        // Only absolute URIs are accepted, and a relative or malformed string raises a
        // DomainException that quotes it.
        if (!Uri.TryCreate(redirectUriString, UriKind.Absolute, out var redirectUri))
        {
            throw new DomainException($"Redirect URI '{redirectUriString}' is not a valid URI");
        }

        var url = $"/api/github/user/app/token?redirectUri={HttpUtility.UrlEncode(redirectUri.AbsoluteUri.Trim('/'))}";
        return serverUrlConfiguration.BaseUrl.AddPath(url).AbsoluteUri;
    }

    public static string GitHubAppInstallation(IServerUrlConfiguration serverUrlConfiguration, string redirectUriString)
    {
        if (!Uri.TryCreate(redirectUriString, UriKind.Absolute, out var redirectUri))
        {
            throw new DomainException($"Redirect URI '{redirectUriString}' is not a valid URI");
        }

        var url = $"/api/github/installations/updated?redirectUri={HttpUtility.UrlEncode(redirectUri.AbsoluteUri.Trim('/'))}";

        return serverUrlConfiguration.BaseUrl.AddPath(url).AbsoluteUri;
    }
}
