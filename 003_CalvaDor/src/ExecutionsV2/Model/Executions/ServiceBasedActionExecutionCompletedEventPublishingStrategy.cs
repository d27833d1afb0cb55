/*
 * Publishes an action-execution-completed event by running an ActionEventPublisher inside a unit
 * of work, and turns that call into an execution outcome. The whole call is wrapped by
 * CreateOutcomeForNonResilientExecutionAsync using the operation cancellation token. The token the
 * wrapper provides goes to the unit-of-work executor, and the token from the executor's callback
 * goes to the publisher.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.ActionEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.ExecutionsV2.Model.Cancellation;

public class ServiceBasedActionExecutionCompletedEventPublishingStrategy : IActionExecutionCompletedEventPublishingStrategy
{
    /// <summary>
    /// Runs each publish inside its own unit of work and supplies the ActionEventPublisher to the
    /// callback.
    /// </summary>
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedActionExecutionCompletedEventPublishingStrategy(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// Every argument is forwarded unchanged to the publisher. Only the cancellation object is
    /// unwrapped, into its OperationCancellationToken.
    /// </summary>
    public async Task<ExecutionOutcome> Publish(
            global::CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ModellingExecutionId executionId,
            global::CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ExecutionType executionType,
            ProjectId projectId,
            string actionId,
            string actionType,
            MachineId machineId,
            CorrelationId correlationId,
            bool failed,
            IExecutionCancellation executionCancellation) =>
        await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async ct => await unitOfWorkExecutor.Execute<ActionEventPublisher>(
                    async (actionEventPublisher, ct) => await actionEventPublisher.Publish(
                        executionId,
                        executionType,
                        projectId,
                        actionId,
                        actionType,
                        machineId,
                        correlationId,
                        failed,
                        ct),
                    ct), executionCancellation.OperationCancellationToken);
}
