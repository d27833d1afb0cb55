using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// Reads the deployment process of a project kept in the database, with its process elements.
/// </summary>
[MessageContract]
public class GetDeploymentProcessInDatabaseRequestV2 : IRequest<GetDeploymentProcessInDatabaseRequestV2, GetDeploymentProcessInDatabaseResponseV2>, ISpaceScoped
{
    protected GetDeploymentProcessInDatabaseRequestV2()
    {
    }

    public GetDeploymentProcessInDatabaseRequestV2(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;
}
