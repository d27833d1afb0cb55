/*
 * Asks for one deployment target in a space to be deleted, naming it by a plain string Id, and is
 * answered by the empty DeleteDeploymentTargetResponse.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class DeleteDeploymentTargetCommand : ICommand<DeleteDeploymentTargetCommand, DeleteDeploymentTargetResponse>, ISpaceScoped
{
    /// <summary>
    /// The empty constructor leaves both properties null until their setters run.
    /// </summary>
    protected DeleteDeploymentTargetCommand()
    {
    }

    public DeleteDeploymentTargetCommand(SpaceId spaceId, string id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public string Id { get; set; } = null!;
}
