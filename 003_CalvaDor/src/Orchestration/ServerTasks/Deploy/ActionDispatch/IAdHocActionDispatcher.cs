/*
 * Runs one-off work on a single machine without an ActionCommand. It can upload a named data
 * stream or dispatch a command produced by an ActionHandlerCommandBuilder delegate.
 */
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public interface IAdHocActionDispatcher
    {
        Task<UploadResult> Upload(ExecutionsMachine machine, string fileName, DataStream data, ITaskLog taskLog, CancellationToken cancellationToken);
        /// <summary>
        /// variables and actionCustomProperties are nullable and optional and come after the
        /// cancellation token, so a caller that needs neither passes only four arguments.
        /// </summary>
        Task<IActionHandlerResult> Dispatch(ExecutionsMachine machine, ActionHandlerCommandBuilder actionHandlerCommandBuilder, ITaskLog taskLog, CancellationToken cancellationToken, VariableCollection? variables = null, ActionCustomProperties? actionCustomProperties = null);
    }
}
