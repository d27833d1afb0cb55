/*
 * Wraps the configuration document base for the GitHub tracker's single settings document, which
 * is keyed by SingletonId. Each getter reads the document and falls back to false or an empty
 * string when the document or its options are missing. Each setter passes SetProperty a lambda
 * that changes one field.
 */
using Octopus.Data.Model;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.IssueTrackers.GitHub.Configuration
{
    /// <summary>
    /// Reads and changes the GitHub issue tracker's settings document. While no document is
    /// stored, the tracker reads as turned off with no address or credentials; a change needs the
    /// document to be stored.
    /// </summary>
    class GitHubConfigurationStore : ConfigurationDocumentStore<GitHubConfiguration>, IGitHubConfigurationStore
    {
        public const string SingletonId = "issuetracker-github";

        public GitHubConfigurationStore(IConfigurationStore configurationStore) : base(configurationStore)
        {
        }

        public override string Id => SingletonId;

        public bool GetIsEnabled() => GetConfiguration()?.IsEnabled ?? false;

        public async Task<bool> GetIsEnabledAsync(CancellationToken cancellationToken)
            => (await GetConfigurationAsync(cancellationToken))?.IsEnabled ?? false;

        public void SetIsEnabled(bool isEnabled) => SetProperty(doc => doc.IsEnabled = isEnabled);

        public string GetBaseUrl() => GetConfiguration()?.BaseUrl ?? string.Empty;

        public void SetBaseUrl(string baseUrl) => SetProperty(doc => doc.BaseUrl = baseUrl);

        public string GetUsername() => GetConfiguration()?.ReleaseNoteOptions?.Username ?? string.Empty;

        /// <summary>
        /// The document handed to these lambdas must already hold ReleaseNoteOptions, because it is
        /// written to without a null check.
        /// </summary>
        public void SetUsername(string username) => SetProperty(doc => doc.ReleaseNoteOptions.Username = username);

        /// <summary>
        /// Unlike the other getters, this one has no fallback. The ! only silences the compiler, so
        /// the method returns null when nothing is stored.
        /// </summary>
        public SensitiveString GetPassword() => GetConfiguration()?.ReleaseNoteOptions?.Password!;

        public void SetPassword(SensitiveString password) => SetProperty(doc => doc.ReleaseNoteOptions.Password = password);

        public string GetReleaseNotePrefix() => GetConfiguration()?.ReleaseNoteOptions?.ReleaseNotePrefix ?? string.Empty;

        public void SetReleaseNotePrefix(string releaseNotePrefix) => SetProperty(doc => doc.ReleaseNoteOptions.ReleaseNotePrefix = releaseNotePrefix);
    }
}
