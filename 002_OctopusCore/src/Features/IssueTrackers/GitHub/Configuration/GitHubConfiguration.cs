using Octopus.Data.Model;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.IssueTrackers.GitHub.Configuration
{
    /// <summary>
    /// The settings document of the GitHub issue tracker: the base address of the GitHub instance
    /// and the options used to read release notes (credentials and the prefix that marks a
    /// release note in an issue comment).
    /// </summary>
    class GitHubConfiguration : ExtensionConfigurationDocument
    {
        public GitHubConfiguration() : base(GitHubConfigurationStore.SingletonId)
        {
            Name = "GitHub Issue Tracker";
        }

        public string? BaseUrl { get; set; }

        public ReleaseNoteOptions ReleaseNoteOptions { get; set; } = new();
    }

    class ReleaseNoteOptions
    {
        public string? Username { get; set; }

        public SensitiveString? Password { get; set; }

        public string? ReleaseNotePrefix { get; set; }
    }
}
