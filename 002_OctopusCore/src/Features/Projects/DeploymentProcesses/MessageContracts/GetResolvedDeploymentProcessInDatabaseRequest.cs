using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.DeploymentProcesses.MessageContracts;

/// <summary>
/// Reads the deployment process of a project stored in the database, with project template and
/// process template steps expanded.
/// </summary>
[MessageContract]
public class GetResolvedDeploymentProcessInDatabaseRequest : IRequest<GetResolvedDeploymentProcessInDatabaseRequest, DeploymentProcessResource>, ISpaceScoped
{
    protected GetResolvedDeploymentProcessInDatabaseRequest()
    {
    }

    public GetResolvedDeploymentProcessInDatabaseRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;
}
