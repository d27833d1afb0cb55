/*
 * Decides whether the GitHub App connection flow and the trusted flow are available. It combines
 * the general connections toggle, whether the license is a cloud license, the self-hosted toggle
 * and the configured OpenID Connect issuer URL.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Features.GitHub.Settings;

public class GitHubAppSettings(
    ILicenseChecker licenseChecker,
    IAuthenticationConfigurationStore authenticationConfigurationStore,
    GitHubConnectionsFeatureToggle gitHubConnectionsFeatureToggle,
    GitHubAppForSelfHostedOctopusInstancesFeatureToggle gitHubAppForSelfHostedOctopusInstancesFeatureToggle)
    : IGitHubAppSettings
{
    /// <summary>
    /// Signifies whether members can connect to GitHub via the GitHub App flow.
    /// Cloud instances can use this flow, and self-hosted instances can when the self-hosted toggle is enabled.
    /// </summary>
    public async Task<bool> CanUseGitHubApp(CancellationToken cancellationToken)
    {
        // When the connections toggle is on, neither the license nor the self-hosted toggle is
        // consulted.
        if (gitHubConnectionsFeatureToggle.IsEnabled)
        {
            return true;
        }

        var isOctopusCloud = licenseChecker.IsCurrentOctopusCloudLicense();

        if (!isOctopusCloud)
        {
            isOctopusCloud = await gitHubAppForSelfHostedOctopusInstancesFeatureToggle.IsEnabled(cancellationToken);
        }

        return isOctopusCloud;
    }

    public async Task<bool> CanUseTrustedFlow(CancellationToken cancellationToken)
    {
        var selfHosted = await gitHubAppForSelfHostedOctopusInstancesFeatureToggle.IsEnabled(cancellationToken);
        
        // Requires the connections toggle or a cloud license. While the self-hosted toggle is on,
        // it also requires that no OpenID Connect issuer URL is set. For example, a cloud license
        // with the self-hosted toggle on and an issuer configured gives false.
        var canUse = (gitHubConnectionsFeatureToggle.IsEnabled || licenseChecker.IsCurrentOctopusCloudLicense())
               && (!selfHosted || string.IsNullOrEmpty(authenticationConfigurationStore.GetOpenIdConnectIssuerUrl()));

        return canUse;
    }
}
