using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts;

/// <summary>
/// The Git repository the platform hub keeps its templates in: its URL, the credentials to reach
/// it, its default branch and the path in it. Unlike a project's Git settings it has no protected
/// branches. The URL is set after construction.
/// </summary>
public class PlatformHubVersionControlSettingsResource
{
    public PlatformHubVersionControlSettingsResource(GitCredentialUsageResource credentials, GitBranch defaultBranch, GitBasePath basePath)
    {
        Credentials = credentials;
        DefaultBranch = defaultBranch;
        BasePath = basePath;
    }

    public string Url { get; set; } = default!;

    public GitCredentialUsageResource Credentials { get; set; }

    public GitBranch DefaultBranch { get; set; }

    public GitBasePath BasePath { get; set; }
}
