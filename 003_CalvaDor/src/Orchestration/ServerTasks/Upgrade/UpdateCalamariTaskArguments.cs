/*
 * Lists the machine ids an UpdateCalamari task acts on.
 */
using CalvaDor.MessageContracts;

namespace CalvaDor.Orchestration.ServerTasks.Upgrade
{
    public class UpdateCalamariTaskArguments
    {
        public ReferenceCollection MachineIds { get; set; }
    }
}
