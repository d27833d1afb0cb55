using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Tries a project's version control settings (repository URL, credentials, default branch and base path) before they are saved; a blank password falls back to the project's stored one.
/// </summary>
[MessageContract]
public class TestGitSettingsCommand : ICommand<TestGitSettingsCommand, TestGitSettingsResponse>, ISpaceScoped
{
    protected TestGitSettingsCommand()
    {
    }

    public TestGitSettingsCommand(SpaceId spaceId, ProjectId projectId, string url, GitCredentialUsageResource credentials, GitBranch defaultBranch, GitBasePath basePath)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Url = url;
        Credentials = credentials;
        DefaultBranch = defaultBranch;
        BasePath = basePath;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public string Url { get; set; } = default!;

    [Required]
    public GitCredentialUsageResource Credentials { get; set; } = default!;

    [Required]
    public GitBranch DefaultBranch { get; set; } = default!;

    [Required]
    public GitBasePath BasePath { get; set; } = default!;
}
