using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions;

/// <summary>
/// This component is used to perform a single health check for legacy V1 execution pipelines, which are based on
/// ServiceBus messaging. This component is not intended for use in the modern V2 execution pipelines, where
/// ServiceBus is no longer the primary communications mechanism between the coordinator and executor components.
/// </summary>
public class ServiceBasedHealthCheckExecution : HealthCheckExecution
{
    readonly HealthChecker healthChecker;

    public ServiceBasedHealthCheckExecution(
        Guid id,
        HealthChecker healthChecker)
        : base(id)
    {
        this.healthChecker = healthChecker;
    }

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        
        // Each start uses a new health check id. If the command cannot be built, the run fails
        // before any check is attempted.
        var createCommandResult = CreateHealthCheckCommand(props, new HealthCheckId());
        if (createCommandResult.HasError)
        {
            return ExecutionOutcome.Failed(createCommandResult.Error);
        }
        
        try
        {
            await healthChecker.PerformHealthChecks(createCommandResult.Value, executionCancellation.OperationCancellationToken);
        }
        catch (Exception ex)
        {
            // Only the exception message is kept, so the failure reports the activity error
            // without the stack trace.
            return ExecutionOutcome.Failed(KnownExecutionError.CreateActivityFailedError(ex.Message));
        }

        return ExecutionOutcome.Complete();
    }

    protected override Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation) =>
        throw new NotSupportedException("Service based executions should not need to handle messages");

    /// <summary>
    /// This hides the base Factory delegate so that the container resolves this concrete type when
    /// given a process execution id.
    /// </summary>
    public new delegate ServiceBasedHealthCheckExecution Factory(Guid id, ProcessExecutionId processExecutionId);
}
