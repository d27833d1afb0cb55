/*
 * Chooses the script isolation level by machine kind and hands executor creation to
 * IMachineExecutorFactory. Deployment targets get full isolation and workers get none.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Shared;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    
    class ExecutorFactory : IExecutorFactory
    {
        private readonly IMachineExecutorFactory machineExecutorFactory;

        public ExecutorFactory(IMachineExecutorFactory machineExecutorFactory)
        {
            this.machineExecutorFactory = machineExecutorFactory;
        }

        public async Task<IExecutor> Create(ExecutionsMachine machine, ScriptTicket scriptTicket, CancellationToken cancellationToken)
        {
            switch(machine)
            {
                // Type patterns only. The machine's endpoint is inspected later by the machine
                // executor factory.
                case ExecutionsDeploymentTarget:
                {
                    return await machineExecutorFactory.Create(machine, ScriptIsolationLevel.FullIsolation, scriptTicket, cancellationToken);
                }

                case ExecutionsWorker:
                {
                    return await machineExecutorFactory.Create(machine, ScriptIsolationLevel.NoIsolation, scriptTicket, cancellationToken);
                }

                default:
                {
                    // Any other machine kind stops with a controlled failure, and no executor is
                    // created.
                    throw new ControlledFailureException("Unknown machine type");
                }
            }
        }
    }
}
