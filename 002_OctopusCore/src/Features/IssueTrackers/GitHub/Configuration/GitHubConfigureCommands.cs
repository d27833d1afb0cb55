/*
 * Supplies five configure-command options, one for each tracker setting. Each option's action
 * takes the text after its =, writes it through the store and logs the change. Because the store
 * is lazy, it is resolved only when an option's action first runs, not when the options are
 * listed. Because GetOptions is an iterator, the options themselves are built only as they are
 * enumerated.
 */
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Octopus.Data.Model;
using Serilog;

namespace Octopus.Core.Features.IssueTrackers.GitHub.Configuration
{
    /// <summary>
    /// The configure command's options for the GitHub issue tracker; each writes one setting to the
    /// tracker's settings document.
    /// </summary>
    class GitHubConfigureCommands : IContributeToConfigureCommand
    {
        readonly Lazy<IGitHubConfigurationStore> configurationStore;
        readonly ILogger logger;

        public GitHubConfigureCommands(Lazy<IGitHubConfigurationStore> configurationStore, ILogger logger)
        {
            this.configurationStore = configurationStore;
            this.logger = logger;
        }

        public IEnumerable<ConfigureCommandOption> GetOptions()
        {
            yield return new ConfigureCommandOption("gitHubIsEnabled=", "Set whether the GitHub issue tracker integration is enabled.", v =>
            {
                // bool.Parse accepts only "true" or "false" in any letter case, with surrounding
                // whitespace allowed. Any other text, such as "yes", throws FormatException before
                // the store is touched.
                var isEnabled = bool.Parse(v);
                configurationStore.Value.SetIsEnabled(isEnabled);
                logger.Information("GitHub Issue Tracker integration IsEnabled set to: {IsEnabled}", isEnabled);
            });
            yield return new ConfigureCommandOption("gitHubBaseUrl=", "Set the base url for the GitHub instance.", v =>
            {
                // The URL is stored as given, with no format check.
                configurationStore.Value.SetBaseUrl(v);
                logger.Information("GitHub Issue Tracker integration base Url set to: {BaseUrl}", v);
            });
            yield return new ConfigureCommandOption("gitHubUsername=", "Set the username used to read release notes from GitHub.", v =>
            {
                configurationStore.Value.SetUsername(v);
                logger.Information("GitHub Issue Tracker integration username set to: {Username}", v);
            });
            yield return new ConfigureCommandOption("gitHubPassword=", "Set the password or token used to read release notes from GitHub.", v =>
            {
                // Only the fact that the password was set is logged, never its value, unlike the
                // other options, which log what they wrote.
                configurationStore.Value.SetPassword(v.ToSensitiveString());
                logger.Information("GitHub Issue Tracker integration password set");
            });
            yield return new ConfigureCommandOption("gitHubReleaseNotePrefix=", "Set the prefix that marks a release note in a GitHub issue comment.", v =>
            {
                configurationStore.Value.SetReleaseNotePrefix(v);
                logger.Information("GitHub Issue Tracker integration release note prefix set to: {ReleaseNotePrefix}", v);
            });
        }
    }
}
