/*
 * Reports a Git credential's usage as a list of projects, each with an ID, a slug, a name and an
 * optional repository URL. A separate OtherProjects count is held alongside that list.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class GetGitCredentialUsageByIdResponse
{
    public GetGitCredentialUsageByIdResponse(IReadOnlyList<GetGitCredentialUsageByIdResponseProject> projects, int otherProjects)
    {
        Projects = projects;
        OtherProjects = otherProjects;
    }

    protected GetGitCredentialUsageByIdResponse()
    {
    }

    [Required]
    public IReadOnlyList<GetGitCredentialUsageByIdResponseProject> Projects { get; set; } = Array.Empty<GetGitCredentialUsageByIdResponseProject>();

    [Required]
    public int OtherProjects { get; set; }
}

public class GetGitCredentialUsageByIdResponseProject
{
    [Required]
    public ProjectId ProjectId { get; set; }

    [Required]
    public string Slug { get; set; }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? RepositoryUrl { get; set; }
}
