/*
 * Machine ids for a Calamari update task; MachineIds stays null until it is assigned.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Upgrade;

public class UpdateCalamariTaskArguments
{
    public ReferenceCollection MachineIds { get; set; }
}
