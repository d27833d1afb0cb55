/*
 * Asks for one parent environment, named by its id, to be deleted within a space; the reply is
 * DeleteParentEnvironmentResponse, which carries no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class DeleteParentEnvironmentCommand : ICommand<DeleteParentEnvironmentCommand, DeleteParentEnvironmentResponse>, ISpaceScoped
{
    protected DeleteParentEnvironmentCommand()
    {
    }

    /// <summary>
    /// Space comes first and the environment id second, matching the property order below.
    /// </summary>
    public DeleteParentEnvironmentCommand(SpaceId spaceId, DeploymentEnvironmentId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public DeploymentEnvironmentId Id { get; set; }
}
