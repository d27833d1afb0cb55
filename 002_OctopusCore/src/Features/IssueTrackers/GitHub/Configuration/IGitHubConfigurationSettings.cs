namespace Octopus.Core.Features.IssueTrackers.GitHub.Configuration
{
    /// <summary>
    /// The GitHub issue tracker's settings as the tracker and its work item mapper read them.
    /// </summary>
    public interface IGitHubConfigurationSettings
    {
        bool IsEnabled { get; }

        string BaseUrl { get; }

        string ReleaseNotePrefix { get; }
    }
}
