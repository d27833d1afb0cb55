/*
 * Triggers Argo CD syncs directly inside the server process rather than by sending a message.
 * StartInternal builds the same command as the event-based variant and fails if CreateCommand
 * reports an error. It then calls IArgoCDSyncExecutor.TriggerSync through a unit of work, passing
 * the command's gateway ids and application names. Errors raised there are written to a task log
 * tied to the command's correlation id. Message handling is not supported.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using NServiceBus;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;

public class ServiceBasedTriggerArgoCDSyncActionHandlerExecution : TriggerArgoCDSyncActionHandlerExecution
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    /// <summary>
    /// The constructor is private and always creates a fresh TriggerArgoCDSyncExecutionId, so
    /// instances come from Create.
    /// </summary>
    ServiceBasedTriggerArgoCDSyncActionHandlerExecution(Guid id, IUnitOfWorkExecutor unitOfWorkExecutor) : base(id, new TriggerArgoCDSyncExecutionId())
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public static ServiceBasedTriggerArgoCDSyncActionHandlerExecution Create(IUnitOfWorkExecutor unitOfWorkExecutor) =>
        new(Guid.NewGuid(), unitOfWorkExecutor);

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        var commandMessageOrFailure = CreateCommand(props);
        if (commandMessageOrFailure.HasError)
        {
            return ExecutionOutcome.Failed(commandMessageOrFailure.Error);
        }

        var command = commandMessageOrFailure.Value;
        // The task log is created before the try block so the catch block can write to the same
        // correlation id that TriggerSync logs to.
        var taskLog = props.TaskLogFactory.Create(command.TaskLogCorrelationId);
        try
        {
            // The unit of work executor resolves IArgoCDSyncExecutor and passes it, with the
            // operation cancellation token, to the lambda.
            await unitOfWorkExecutor.Execute<IArgoCDSyncExecutor>(
                async (actioner, ct) => await actioner.TriggerSync(command.GatewayIds, command.ApplicationNames, taskLog, ct),
                executionCancellation.OperationCancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception is logged instead of failing the execution.
            taskLog.Error(ex, "An error occurred triggering Argo CD sync operations.");
        }

        // Complete is returned whether or not the sync trigger threw.
        return ExecutionOutcome.Complete();
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        // Any call here throws NotSupportedException, because this variant finishes in
        // StartInternal and never waits for messages.
        throw new NotSupportedException("This component should only be used in the V1 pipeline and does not support message handling.");
    }
}
