/*
 * Creates a machine's IExecutor and also takes a default ScriptIsolationLevel. The interface has
 * no access modifier, so it is internal to its assembly.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    interface IMachineExecutorFactory
    {
        Task<IExecutor> Create(
            ExecutionsMachine machine,
            ScriptIsolationLevel defaultIsolationLevel,
            ScriptTicket scriptTicket,
            CancellationToken cancellationToken);
    }
}
