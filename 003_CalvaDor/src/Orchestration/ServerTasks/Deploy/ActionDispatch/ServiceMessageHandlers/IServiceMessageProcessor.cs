/*
 * Processes an IActionHandlerResult asynchronously, given the task log and variable collection.
 * The result must already exist, so this runs after a handler has produced it.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public interface IServiceMessageProcessor
    {
        Task Process(ITaskLog taskLog, IActionHandlerResult result, VariableCollection variables, CancellationToken cancellationToken);
    }
}
