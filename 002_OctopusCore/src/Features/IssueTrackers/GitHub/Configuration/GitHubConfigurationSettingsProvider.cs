/*
 * Exposes the GitHub issue tracker settings through the shared configuration-settings base class.
 * It names the set, lists its values for display, maps a stored configuration to a resource, and
 * applies an edited resource back. The simple properties and the value list read through the
 * store, which returns defaults when no document is stored.
 */
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.MessageContracts;
using Octopus.Data.Model;

namespace Octopus.Core.Features.IssueTrackers.GitHub.Configuration
{
    /// <summary>
    /// The "GitHub Issue Tracker" configuration set, kept in the tracker's settings document.
    /// </summary>
    class GitHubConfigurationSettingsProvider : ConfigurationSettingsProvider<GitHubConfiguration, GitHubConfigurationResource, IGitHubConfigurationStore>, IGitHubConfigurationSettings
    {
        public GitHubConfigurationSettingsProvider(IGitHubConfigurationStore configurationDocumentStore) : base(configurationDocumentStore)
        {
        }

        /// <summary>
        /// Uses the store's singleton id, so the provider and the store address the same document.
        /// </summary>
        public override string Id => GitHubConfigurationStore.SingletonId;
        public override string ConfigurationSetName => "GitHub Issue Tracker";
        public override string Description => "GitHub Issue Tracker settings";

        public bool IsEnabled => ConfigurationDocumentStore.GetIsEnabled();
        public string BaseUrl => ConfigurationDocumentStore.GetBaseUrl();
        public string ReleaseNotePrefix => ConfigurationDocumentStore.GetReleaseNotePrefix();

        /// <summary>
        /// Makes one store read for IsEnabled and one for each of the other three values. When no
        /// document is stored, these read as false and empty strings.
        /// </summary>
        public override async ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken cancellationToken)
        {
            var isEnabled = await ConfigurationDocumentStore.GetIsEnabledAsync(cancellationToken);

            // The password is not listed: only non-secret values are reported.
            return new List<IConfigurationValue>
            {
                new ConfigurationValue<bool>("Octopus.IssueTracker.GitHubIssueTracker", isEnabled, isEnabled, "Is Enabled"),
                new ConfigurationValue<string>("Octopus.IssueTracker.GitHubBaseUrl", ConfigurationDocumentStore.GetBaseUrl(), isEnabled, "GitHub Base Url"),
                new ConfigurationValue<string>("Octopus.IssueTracker.GitHubUsername", ConfigurationDocumentStore.GetUsername(), isEnabled, "Username"),
                new ConfigurationValue<string>("Octopus.IssueTracker.GitHubReleaseNotePrefix", ConfigurationDocumentStore.GetReleaseNotePrefix(), isEnabled, "Release Note Prefix")
            };
        }

        /// <summary>
        /// A null stored password flows through the ?. as null into ForOutbound. ReleaseNoteOptions
        /// itself is read without a null check, so the model must carry it.
        /// </summary>
        protected override GitHubConfigurationResource MapToResource(GitHubConfiguration model)
            => new()
            {
                IsEnabled = model.IsEnabled,
                BaseUrl = model.BaseUrl,
                ReleaseNoteOptions = new GitHubReleaseNoteOptionsResource
                {
                    Username = model.ReleaseNoteOptions.Username,
                    Password = SensitiveValue.ForOutbound(model.ReleaseNoteOptions.Password?.Value),
                    ReleaseNotePrefix = model.ReleaseNoteOptions.ReleaseNotePrefix
                }
            };

        /// <summary>
        /// Copies every plain field from the resource. ReleaseNoteOptions is dereferenced on both
        /// sides without a check, so neither side may have it null.
        /// </summary>
        protected override void ModifyModel(GitHubConfigurationResource resource, GitHubConfiguration model)
        {
            model.IsEnabled = resource.IsEnabled;
            model.BaseUrl = resource.BaseUrl;
            model.ReleaseNoteOptions.Username = resource.ReleaseNoteOptions.Username;
            model.ReleaseNoteOptions.ReleaseNotePrefix = resource.ReleaseNoteOptions.ReleaseNotePrefix;

            // The stored password changes only when a new one is sent.
            if (resource.ReleaseNoteOptions.Password is { HasValue: true } password)
                model.ReleaseNoteOptions.Password = password.NewValue.ToSensitiveString();
        }
    }
}
