using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.IssueTrackers.GitHub.Configuration
{
    /// <summary>
    /// The GitHub issue tracker's settings as the configuration API reads and writes them. The
    /// password goes out as a sensitive value (only whether one is set) and comes back changed only
    /// when a new value is sent.
    /// </summary>
    public class GitHubConfigurationResource
    {
        public bool IsEnabled { get; set; }

        public string? BaseUrl { get; set; }

        public GitHubReleaseNoteOptionsResource ReleaseNoteOptions { get; set; } = new();
    }

    public class GitHubReleaseNoteOptionsResource
    {
        public string? Username { get; set; }

        public SensitiveValue? Password { get; set; }

        public string? ReleaseNotePrefix { get; set; }
    }
}
