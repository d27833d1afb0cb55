using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// Reads the deployment settings of a project named by id or name: at the Git object given, else the default branch, for a version-controlled project; the database copy otherwise.
/// </summary>
[MessageContract]
public class GetDeploymentSettingsRequestV1 : IRequest<GetDeploymentSettingsRequestV1, GetDeploymentSettingsResponseV1>
{
    protected GetDeploymentSettingsRequestV1()
    {
    }

    public GetDeploymentSettingsRequestV1(ProjectId projectId)
    {
        ProjectId = projectId;
    }

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Optional]
    public string? GitObject { get; set; }
}
