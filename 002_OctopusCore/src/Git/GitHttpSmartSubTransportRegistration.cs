/*
 * Registers the LibGit2Sharp smart subtransport for http and https in the process-wide
 * GlobalSettings. A feature toggle read from the environment chooses between the proxying and the
 * plain transport. A static constructor runs only once, on first use of the type, so the choice is
 * fixed after that.
 */
using LibGit2Sharp;
using Octopus.FeatureToggles;

namespace Octopus.Core.Git
{
    public class GitHttpSmartSubTransportRegistration
    {
        static GitHttpSmartSubTransportRegistration()
        {
            var featureToggle = new GitProxyingSmartSubTransportFeatureToggle(new EnvironmentInstanceFeatureToggleSource());

            // Both schemes always get the same transport type.
            if (featureToggle.IsEnabled)
            {
                GlobalSettings.RegisterSmartSubtransport<GitProxyingHttpSmartSubTransport>("http");
                GlobalSettings.RegisterSmartSubtransport<GitProxyingHttpSmartSubTransport>("https");
            }
            else
            {
                GlobalSettings.RegisterSmartSubtransport<GitHttpSmartSubTransport>("http");
                GlobalSettings.RegisterSmartSubtransport<GitHttpSmartSubTransport>("https");
            }
        }
    }
}
