/*
 * Publishes the completion of an action's execution for a modelling execution id and type, a
 * project, an action id and type, a machine and a correlation id. The failed flag carries whether
 * the action failed, and the call returns an execution outcome.
 */
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface IActionExecutionCompletedEventPublishingStrategy
{
    Task<ExecutionOutcome> Publish(
        ModellingExecutionId executionId,
        ExecutionType executionType,
        ProjectId projectId,
        string actionId,
        string actionType,
        MachineId machineId,
        CorrelationId correlationId,
        bool failed,
        IExecutionCancellation executionCancellation);
}
