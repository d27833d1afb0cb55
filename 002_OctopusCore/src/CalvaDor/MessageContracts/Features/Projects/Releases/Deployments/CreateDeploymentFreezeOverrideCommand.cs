/*
 * Wraps a complete CreateDeploymentCommand together with the ids of the deployment freezes to
 * override and a reason, all in one space; the constructor takes all four, and the reply is
 * CreateDeploymentFreezeOverrideResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Creates a deployment although deployment freezes are in force, naming the freezes it overrides and why.
/// </summary>
[MessageContract]
public class CreateDeploymentFreezeOverrideCommand : ICommand<CreateDeploymentFreezeOverrideCommand, CreateDeploymentFreezeOverrideResponse>, ISpaceScoped
{
    protected CreateDeploymentFreezeOverrideCommand()
    {
    }

    public CreateDeploymentFreezeOverrideCommand(SpaceId spaceId, CreateDeploymentCommand createDeploymentCommand, ReferenceCollection<DeploymentFreezeId> freezeIds, string reason)
    {
        SpaceId = spaceId;
        CreateDeploymentCommand = createDeploymentCommand;
        FreezeIds = freezeIds;
        Reason = reason;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public CreateDeploymentCommand CreateDeploymentCommand { get; set; } = null!;

    /// <summary>
    /// Starts as an empty collection, not null, so [Required] sees a value even before any freeze
    /// id is added.
    /// </summary>
    [Required]
    public ReferenceCollection<DeploymentFreezeId> FreezeIds { get; set; } = new();

    /// <summary>
    /// Null until set; [Required] flags a missing reason, and by default an empty string too.
    /// </summary>
    [Required]
    public string Reason { get; set; } = null!;
}
