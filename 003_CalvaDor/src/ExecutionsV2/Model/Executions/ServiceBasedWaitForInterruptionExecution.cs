/*
 * Waits until the manual intervention created by the interruption-creation execution is answered,
 * then completes the action from that answer. The interruption id is read from the action context
 * under "InterruptionId", and the store is polled every two seconds, each read in its own unit of
 * work, until the interruption is no longer pending. The submitted interruption is mapped together
 * with its responsible user, if any, and passed to ManualActionHandlerResumptionCompleter. Actions
 * without a deployment target skip the wait entirely.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Users;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Time;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class ServiceBasedWaitForInterruptionExecution : BaseWaitForInterruptionExecution
{
    readonly ISleep sleep;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    /// <summary>
    /// Must match the key used by ServiceBasedInterruptionCreationExecution when it stores the id.
    /// </summary>
    const string InterruptionIdKey = "InterruptionId";

    public ServiceBasedWaitForInterruptionExecution(
        Guid id,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ISleep sleep)
        : base(id)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.sleep = sleep;
    }

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // Mirrors the creation step, which pauses the task instead when there is no target.
        if (props.DeploymentTarget is null)
        {
            return ExecutionOutcome.Complete();
        }

        Interruption interruption;
        do
        {
            // The sleep comes before each read, so the first read happens about two seconds after
            // start; it takes the operation cancellation token, so cancellation can end the loop
            // during a wait.
            await sleep.ForAsync(TimeSpan.FromSeconds(2), executionCancellation.OperationCancellationToken);

            // A separate unit of work is opened on every poll rather than one held open for the
            // whole wait.
            interruption = await unitOfWorkExecutor.Execute(async (IDocumentStore<Interruption, string> interruptionDocumentStore, CancellationToken ct) =>
            {
                return await interruptionDocumentStore.GetAsync(props.ActionCommand.Action.Context[InterruptionIdKey], ct);
            }, executionCancellation.OperationCancellationToken);
        }
        while (interruption.IsPending);

        return await CompleteAfterInterruptionSubmission(props, interruption, executionCancellation);
    }

    async Task<ExecutionOutcome> CompleteAfterInterruptionSubmission(
        DispatcherExecutionProps props,
        Interruption interruption,
        IExecutionCancellation executionCancellation)
    {
        var executionsInterruption = await MapToExecutionsInterruption(interruption, executionCancellation);
        // Any other interruption type yields a failed outcome instead of an exception.
        if (executionsInterruption is not ExecutionsManualInterventionInterruption executionsManualInterventionInterruption)
        {
            return ExecutionOutcome.Failed(KnownExecutionError.Create(new InvalidExecutionStateException("Expected manual intervention interruption not found.")));
        }
        var actionCommand = props.ActionCommand;
        var tagTesterFactory = props.StepExecutionProps.TagTesterFactory;
        var taskLog = props.TaskLogForActionAndTarget;

        var completer = new ManualActionHandlerResumptionCompleter();
        return completer.Complete(taskLog, actionCommand, tagTesterFactory, executionsManualInterventionInterruption);
    }

    async Task<ExecutionsBaseInterruption> MapToExecutionsInterruption(Interruption interruption, IExecutionCancellation executionCancellation)
    {
        User? user = null;
        // The user is fetched only when a responsible user id is present; GetOrNullAsync can still
        // return null, and in that case a null executions user is passed to the mapper.
        if (!string.IsNullOrEmpty(interruption.ResponsibleUserId))
        {
            user = await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<User, UserId> userStore, CancellationToken ct) =>
            {
                return await userStore.GetOrNullAsync(interruption.ResponsibleUserId.ToUserId(), ct);
            }, executionCancellation.OperationCancellationToken);
        }
        var executionsUser = user is not null ? MapFromUserToExecutionsUser.Map(user) : null;
        return MapFromInterruptionToExecutionsInterruption.Map(interruption, executionsUser);
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        // Always throws.
        throw new NotSupportedException("This component should only be used in the V1 pipeline and does not support message handling.");
    }
}
