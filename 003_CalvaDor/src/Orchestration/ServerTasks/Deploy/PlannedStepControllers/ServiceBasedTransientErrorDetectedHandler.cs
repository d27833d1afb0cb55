/*
 * Handles a transient-error event by marking the reported machine offline as of the event's
 * timestamp. The offline change and its commit run inside a unit of work. The result is wrapped as
 * a non-resilient execution outcome, bound to the execution's operation cancellation token.
 */
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class ServiceBasedTransientErrorDetectedHandler : ITransientErrorDetectedHandler
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public ServiceBasedTransientErrorDetectedHandler(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<ExecutionOutcome> Handle(TransientErrorDetectedServiceBusEvent transientErrorDetectedServiceBusEvent, IExecutionCancellation executionCancellation)
        {
            return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async ct =>
            {
                // The token from the outcome helper goes to the unit of work, and the service
                // receives the executor's own token.
                await unitOfWorkExecutor.Execute<IMachineOfflineService>(async (machineOfflineService, ct) =>
                    {
                        await machineOfflineService.TakeMachineOfflineAndCommit(
                            transientErrorDetectedServiceBusEvent.MachineId,
                            transientErrorDetectedServiceBusEvent.Timestamp,
                            ct);
                    }, ct, nameof(Handle));
            }, executionCancellation.OperationCancellationToken);
        }
    }
}
