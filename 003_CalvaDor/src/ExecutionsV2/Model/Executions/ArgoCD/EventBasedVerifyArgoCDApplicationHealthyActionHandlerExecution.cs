/*
 * Pauses a deployment until the Argo CD applications updated by an earlier action are confirmed
 * healthy, using message-based interruption creation. StartInternal computes the updated
 * application sources through the base class. If there are none, it completes immediately.
 * Otherwise it sends a CreateArgoCDApplicationSyncInterruptionCommand tagged with ExternalId and
 * stays Executing. HandleInternal waits for the creation succeeded or failed event carrying the
 * same ExternalId. On success it records the interruption id and pauses the process execution.
 */
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using NServiceBus;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;

public class EventBasedVerifyArgoCDApplicationHealthyActionHandlerExecution : BaseVerifyArgoCDApplicationHealthyActionHandlerExecution
{
    /// <summary>
    /// Source of ExternalId; the constructor that takes an id reuses it, while the other one
    /// generates a new id.
    /// </summary>
    public VerifyArgoCDApplicationHealthyExecutionId VerifyArgoCDApplicationHealthyExecutionId { get; private set; }

    public EventBasedVerifyArgoCDApplicationHealthyActionHandlerExecution(Guid id, VerifyArgoCDApplicationHealthyExecutionId executionId) : base(id)
    {
        VerifyArgoCDApplicationHealthyExecutionId = executionId;
    }

    public EventBasedVerifyArgoCDApplicationHealthyActionHandlerExecution(Guid id) : base(id)
    {
        VerifyArgoCDApplicationHealthyExecutionId = new VerifyArgoCDApplicationHealthyExecutionId();
    }

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        // The result holds both the updated sources and the timeout, and it is sent as-is inside
        // the interruption command.
        var variables = GetVariables(props);

        // If our actionCommand returns no Applications we have updated no ApplicationSources. Therefor no need to handle any interruptions. 
        if (variables.ApplicationSources.Count == 0)
        {
            props.TaskLogForActionAndTarget.Info("No application sources were updated by Octopus, there are no applications to check");
            return ExecutionOutcome.Complete();
        }

        // The pause notice is only logged once there is at least one source to verify.
        LogOnStart(props);

        var interruptionCommand = new CreateArgoCDApplicationSyncInterruptionCommand(
            props.ServerTaskId,
            props.StepExecutionProps.DeploymentPlan.Execution.SpaceId,
            props.InContextCorrelationId,
            props.ActionCommand.Action.ActionId,
            props.ActionCommand.Action.Name,
            props.ExecutionPlan.ProjectId,
            props.StepExecutionProps.DeploymentPlan.Environment.Id,
            props.ExecutionPlan.Tenant?.Id,
            props.ExecutionPlan.Execution.Id.Value,
            variables,
            ExternalId
        );
        return ExecutionOutcome.Executing().WithMessages(interruptionCommand);
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        if (message is ArgoCDApplicationSyncInterruptionCreationSucceededEvent succeeded && succeeded.ExternalId.Equals(ExternalId))
        {
            // The interruption id is stored in the action context under "InterruptionId" before
            // the pause, so it is set by the time the execution completes.
            props.ActionCommand.Action.Context["InterruptionId"] = succeeded.InterruptionId.Value;
            // Pausing the process execution is what holds the deployment while the interruption is
            // outstanding.
            props.StepExecutionProps.ProcessExecutionPauser.Pause();
            return ExecutionOutcome.Complete();
        }

        // Only a failure event for this execution's ExternalId fails it; its error message becomes
        // a general error.
        if (message is ArgoCDApplicationSyncInterruptionCreationFailedEvent failed && failed.ExternalId.Equals(ExternalId))
        {
            return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError(failed.ErrorMessage));
        }

        return ExecutionOutcome.Executing();
    }

    /// <summary>
    /// Computed on every access from VerifyArgoCDApplicationHealthyExecutionId, so the command and
    /// the matched events always use the same value.
    /// </summary>
    ExternalVerifyArgoCDApplicationHealthyId ExternalId => MapFromVerifyArgoCDApplicationHealthyExecutionIdToExternalVerifyArgoCDApplicationHealthyId.Map(VerifyArgoCDApplicationHealthyExecutionId);
}
