/*
 * Supplies the step package feed URL. The URL is read from an environment variable on every
 * access, with a public feed as the fallback. A variable set to whitespace makes IsConfigured
 * false.
 */
namespace Octopus.Core.StepPackages
{
    public class RemoteStepPackageSourceConfiguration : IRemoteStepPackageSourceConfiguration
    {
        const string PublicStepPackageFeedUrl = "https://steps-feed.example";
        private const string UrlEnvironmentVariable = "OCTOPUS_STEP_PACKAGE_FEED_URL";
        public bool IsConfigured => !string.IsNullOrWhiteSpace(Url);

        public string Url =>
            Environment.GetEnvironmentVariable(UrlEnvironmentVariable)
            ?? PublicStepPackageFeedUrl;
    }
}
