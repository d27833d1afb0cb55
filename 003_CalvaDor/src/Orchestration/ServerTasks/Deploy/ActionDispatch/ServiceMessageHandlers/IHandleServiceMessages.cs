/*
 * Lets a handler take part in handling script output service messages. CanHandleMessage tells
 * whether this handler accepts a given ScriptOutputAction. HandleServiceMessage processes one,
 * using the deployment variables, the task context and the action command it came from.
 */
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public interface IHandleServiceMessages
    {
        bool CanHandleMessage(ScriptOutputAction action);

        void HandleServiceMessage(ScriptOutputAction action,
            VariableCollection variables,
            ITaskContext taskContext,
            ActionCommand command
        );
    }
}
