/*
 * Executes an action command against a specific machine.
 */
using Octopus.Core.Model.Environments;

namespace CalvaDor.Orchestration.Deploy
{
    public interface IWorkerActionHandler
    {
        void Execute(ActionCommand command, Machine machine);
    }
}
