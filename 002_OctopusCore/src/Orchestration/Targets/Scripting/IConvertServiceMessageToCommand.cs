/*
 * Declares a typed converter that turns a script output action and a task context into a command
 * of type TCommand.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Orchestration.Targets.Scripting
{
    public interface IConvertServiceMessageToCommand<out TCommand, TResponse> : IConvertServiceMessageToCommand
        where TCommand : ICommand<TCommand, TResponse>
    {
        TCommand Convert(ScriptOutputAction action, ITaskExecutionContext context);
        /// <summary>
        /// Explicitly implements the non-generic Convert by calling the typed overload, so a caller
        /// holding only the base interface gets the same command returned as an object.
        /// </summary>
        object IConvertServiceMessageToCommand.Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context)
        {
            return Convert(scriptOutput, context);
        }
    }
}
