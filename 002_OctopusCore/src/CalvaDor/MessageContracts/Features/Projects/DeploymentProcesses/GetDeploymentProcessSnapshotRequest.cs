/*
 * Asks for one deployment process by its DeploymentProcessId within a space, without any project
 * id; the reply is GetDeploymentProcessSnapshotResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.DeploymentProcesses.MessageContracts;

namespace CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;

/// <summary>
/// Reads one deployment process, current or snapshot, by its id.
/// </summary>
[MessageContract]
public class GetDeploymentProcessSnapshotRequest : IRequest<GetDeploymentProcessSnapshotRequest, GetDeploymentProcessSnapshotResponse>, ISpaceScoped
{
    protected GetDeploymentProcessSnapshotRequest()
    {
    }

    public GetDeploymentProcessSnapshotRequest(SpaceId spaceId, DeploymentProcessId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    /// <summary>
    /// The only selector besides the space; starts null until the constructor or a setter fills it.
    /// </summary>
    [Required]
    public DeploymentProcessId Id { get; set; } = default!;
}
