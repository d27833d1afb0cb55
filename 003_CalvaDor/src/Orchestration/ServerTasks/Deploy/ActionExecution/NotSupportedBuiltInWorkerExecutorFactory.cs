/*
 * Implements the built-in worker executor factory by always refusing. Create throws
 * DomainException as soon as it is called, before any task is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    internal class NotSupportedBuiltInWorkerExecutorFactory : IBuiltInWorkerExecutorFactory
    {
                public Task<IExecutor> Create(CancellationToken cancellationToken)
                {
                    throw new DomainException("Built-in Worker not supported");
                }
    }
}
