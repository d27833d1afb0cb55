using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Deployments;

/// <summary>
/// Deletes one deployment of a space, with the documents that hang on it.
/// </summary>
[MessageContract]
public class DeleteDeploymentCommand : ICommand<DeleteDeploymentCommand, DeleteDeploymentResponse>, ISpaceScoped
{
    protected DeleteDeploymentCommand()
    {
    }

    public DeleteDeploymentCommand(SpaceId spaceId, DeploymentId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public DeploymentId Id { get; set; } = default!;
}
