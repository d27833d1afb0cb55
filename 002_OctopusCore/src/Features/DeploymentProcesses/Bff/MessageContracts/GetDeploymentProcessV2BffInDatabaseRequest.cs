/*
 * Request contract naming the space and project whose database-stored deployment process is read.
 * Its reply is GetDeploymentProcessV2BffInDatabaseResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;

public class GetDeploymentProcessV2BffInDatabaseRequest : IRequest<GetDeploymentProcessV2BffInDatabaseRequest,
    GetDeploymentProcessV2BffInDatabaseResponse>,
                                                          IRequestMessageContract
{
    protected GetDeploymentProcessV2BffInDatabaseRequest()
    {
    }

    public GetDeploymentProcessV2BffInDatabaseRequest(SpaceId spaceId, ProjectId projectId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
    }

    [Required] public SpaceId SpaceId { get; set; }
    /// <summary>
    /// The handler loads the project by ProjectId alone, and SpaceId is carried but not read there.
    /// </summary>
    [Required] public ProjectId ProjectId { get; set; }
}
