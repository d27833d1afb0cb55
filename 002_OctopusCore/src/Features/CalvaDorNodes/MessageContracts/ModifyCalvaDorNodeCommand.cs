/*
 * System-scoped command message that changes the CalvaDorNode named by Id and is answered with
 * ModifyCalvaDorNodeResponse. Only Id is required; MaxConcurrentTasks and IsInMaintenanceMode are
 * nullable, so each can be left unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class ModifyCalvaDorNodeCommand : ICommand<ModifyCalvaDorNodeCommand, ModifyCalvaDorNodeResponse>, ISystemScoped
{
    protected ModifyCalvaDorNodeCommand() { }

    public ModifyCalvaDorNodeCommand(CalvaDorNodeId id)
    {
        Id = id;
    }

    [Required]
    public CalvaDorNodeId Id { get; set; }

    [Optional]
    public int? MaxConcurrentTasks { get; set; }

    [Optional]
    public bool? IsInMaintenanceMode { get; set; }
}
