using System;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.ExecutionsV2.Model.Executions;

/// <summary>
/// This should be seen as a temporary thing, that should go away when we have proper components for all the steps.
/// The purpose is for us to be able to run up to a certain step, run that step, then stop.
/// </summary>
public class ServiceBasedOldActionDispatcherExecution : BaseOldActionDispatcherExecution
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedOldActionDispatcherExecution(
        DispatcherExecutionId id,
        IUnitOfWorkExecutor unitOfWorkExecutor)
        : base(id) =>
        this.unitOfWorkExecutor = unitOfWorkExecutor;

    /// <summary>
    /// Sensitive values are registered before dispatch so that anything the legacy dispatcher
    /// writes to the task log can be masked.
    /// </summary>
    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps dispatcherExecutionProps, IExecutionCancellation executionCancellation)
    {
        RegisterSensitiveValues(dispatcherExecutionProps);
        var taskLog = dispatcherExecutionProps.TaskLogForActionAndTarget;
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
            async ct => {
                // The dispatcher is resolved inside the unit of work so its dependencies share
                // that scope; failures are turned into an outcome by
                // CreateOutcomeForNonResilientExecutionAsync.
                await unitOfWorkExecutor.Execute<IFallbackActionDispatcher>(
                    async (oldActionDispatcher, ct) => await oldActionDispatcher.Dispatch(dispatcherExecutionProps.ActionCommand, dispatcherExecutionProps.DeploymentTarget, taskLog, ct),
                    ct);
            }, executionCancellation.OperationCancellationToken);
    }

    /// <summary>
    /// Only the start path exists in the V1 pipeline, so any message reaching here is unexpected.
    /// </summary>
    protected override Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        throw new NotSupportedException("This should not happen! Currently, old action dispatcher is only for V1 execution pipeline.");
    }
}
