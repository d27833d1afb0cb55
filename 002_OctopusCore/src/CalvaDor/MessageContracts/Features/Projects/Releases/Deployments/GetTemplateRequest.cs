using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Reads the deployment template of a project's release, found by project name and release version.
/// </summary>
[MessageContract]
public class GetTemplateRequest : IRequest<GetTemplateRequest, GetTemplateResponse>
{
    protected GetTemplateRequest()
    {
    }

    public GetTemplateRequest(ProjectName projectName, IVersion version)
    {
        ProjectName = projectName;
        Version = version;
    }

    [Required]
    public ProjectName ProjectName { get; set; } = null!;

    [Required]
    public IVersion Version { get; set; } = null!;
}
