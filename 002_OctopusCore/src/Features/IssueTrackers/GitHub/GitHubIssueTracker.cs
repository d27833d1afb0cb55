using CalvaDor.Extensibility.Extensions.WorkItems;
using Octopus.Core.Features.IssueTrackers.GitHub.Configuration;

namespace Octopus.Core.Features.IssueTrackers.GitHub;

/// <summary>
/// The GitHub issue tracker as the server lists it; it is on while its settings say so.
/// </summary>
class GitHubIssueTracker : IIssueTracker
{
    public const string Name = "GitHub";

    readonly IGitHubConfigurationSettings settings;

    public GitHubIssueTracker(IGitHubConfigurationSettings settings)
    {
        this.settings = settings;
    }

    public string IssueTrackerName => Name;

    public string CommentParser => Name;

    public bool IsEnabled => settings.IsEnabled;
}
