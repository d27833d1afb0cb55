/*
 * Supplies the issuer, audience, lifetime and signing algorithm that the token generator puts into
 * GitHub App tokens. The issuer is the stored OpenID Connect issuer address when the self-hosted
 * toggle is on and that address is non-empty. Otherwise it is the server's base URL. Either way a
 * trailing slash is trimmed, so addresses that differ only by a final "/" give the same issuer.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Features.GitHub;
#nullable enable

public class GitHubAppAuthTokenConfiguration : IGitHubAppAuthTokenConfiguration
{
    /// <summary>
    /// Token lifetime in minutes, exposed as ExpiryMinutes, which the generator adds to the current
    /// time.
    /// </summary>
    const int TokenExpiryMinutes = 5;

    readonly IServerUrlConfiguration serverUrlConfiguration;
    readonly GitHubAppForSelfHostedOctopusInstancesFeatureToggle gitHubAppSelfHostedFeatureToggle;
    readonly IAuthenticationConfigurationStore authenticationConfigurationStore;

    public GitHubAppAuthTokenConfiguration(
        IServerUrlConfiguration serverUrlConfiguration,
        GitHubAppForSelfHostedOctopusInstancesFeatureToggle gitHubAppSelfHostedFeatureToggle,
        IAuthenticationConfigurationStore authenticationConfigurationStore)
    {
        this.serverUrlConfiguration = serverUrlConfiguration;
        this.gitHubAppSelfHostedFeatureToggle = gitHubAppSelfHostedFeatureToggle;
        this.authenticationConfigurationStore = authenticationConfigurationStore;
    }

    public async Task<string> GetIssuer(CancellationToken cancellationToken)
    {
        // Self-hosted servers use the configured OpenID Connect issuer address
        var useSelfHostedToken = await gitHubAppSelfHostedFeatureToggle.IsEnabled(cancellationToken);
        if (useSelfHostedToken)
        {
            var url = authenticationConfigurationStore.GetOpenIdConnectIssuerUrl();
            // A null or empty stored address falls through to the base URL rather than giving an
            // empty issuer.
            if (!string.IsNullOrEmpty(url))
            {
                return url.TrimEnd('/');
            }
        }

        // Otherwise the server's base address is the issuer
        return serverUrlConfiguration.BaseUrl.AbsoluteUri.TrimEnd('/');
    }

    public string Audience => "https://github.audience.example";
    public int ExpiryMinutes => TokenExpiryMinutes;
    /// <summary>
    /// In JSON Web Algorithms, PS256 is RSASSA-PSS with SHA-256, so the signing key has to be an
    /// RSA key.
    /// </summary>
    public string SecurityAlgorithm => "PS256";
}
