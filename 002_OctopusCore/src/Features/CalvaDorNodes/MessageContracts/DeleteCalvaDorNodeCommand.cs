/*
 * Defines the command that names one node to delete by its required typed id, and the empty
 * response returned for it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class DeleteCalvaDorNodeCommand : ICommand<DeleteCalvaDorNodeCommand, DeleteCalvaDorNodeResponse>, ISystemScoped
{
    protected DeleteCalvaDorNodeCommand()
    {
    }

    public DeleteCalvaDorNodeCommand(CalvaDorNodeId id)
    {
        Id = id;
    }

    [Required]
    public CalvaDorNodeId Id { get; set; } = null!;
}

[MessageContract]
public class DeleteCalvaDorNodeResponse { }
