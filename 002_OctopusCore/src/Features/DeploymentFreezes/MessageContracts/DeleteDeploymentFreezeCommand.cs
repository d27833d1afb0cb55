/*
 * Requests deletion of one deployment freeze, identified only by its Id, and names
 * DeleteDeploymentFreezeResponse as its reply type through ICommand.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Features.DeploymentFreezes.MessageContracts;

[MessageContract]
public class DeleteDeploymentFreezeCommand : ICommand<DeleteDeploymentFreezeCommand, DeleteDeploymentFreezeResponse>, ISystemScoped
{
    protected DeleteDeploymentFreezeCommand()
    {
    }

    public DeleteDeploymentFreezeCommand(DeploymentFreezeId id)
    {
        Id = id;
    }

    [Required]
    public DeploymentFreezeId Id { get; set; }
}
