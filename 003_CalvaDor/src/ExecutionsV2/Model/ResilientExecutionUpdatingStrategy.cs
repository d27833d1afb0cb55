/*
 * Turns execution lifecycle changes (paused, completed, started or resumed, cancelled) into
 * service-bus events and returns them on a Complete ExecutionOutcome instead of applying the
 * change itself. Pause and completion first map the plan's persistence details to their DTO form
 * and put that on the event. The cancellation path sends nothing for runbooks. Every method awaits
 * an already finished task, so it runs synchronously inside an async signature.
 */
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model.Variables;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientExecutionUpdatingStrategy : IExecutionUpdatingStrategy
{
    public async Task<ExecutionOutcome> Pause(
        ExecutionPlan plan,
        ProcessExecutionId processExecutionId,
        IExecutionCancellation executionCancellation)
    {
        // Awaiting a completed task does no real waiting; the method carries on synchronously and
        // only keeps the Task-returning shape the interface needs.
        await Task.CompletedTask;
        var persistenceDetails = MapFromExecutionPlanPersistenceDetailsToExecutionPlanPersistenceDetailsDto.Map(plan.GetPersistenceDetails());
        var @event = new ProcessExecutionPausedServiceBusEvent(processExecutionId, persistenceDetails);
        return ExecutionOutcome.Complete().WithMessages(@event);
    }

    public async Task<ExecutionOutcome> CompleteExecution(
        ExecutionPlan plan,
        ServerTaskId serverTaskId,
        CorrelationId serverTaskCorrelationId,
        Instant completedAt,
        Instant createdAt,
        ProcessExecutionId processExecutionId,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        // The details are read once and used twice: mapped for the event and, on failure, searched
        // for the deployment error.
        var details = plan.GetPersistenceDetails();
        var map = MapFromExecutionPlanPersistenceDetailsToExecutionPlanPersistenceDetailsDto.Map(details);
        // The error is read from the variable collection only when the plan recorded a failure; a
        // successful run sends a null failure.
        var failure = plan.FailureEncountered ? details.VariableCollection.GetDeploymentError() : null;
        var @event = new ProcessExecutionCompletedServiceBusEvent(serverTaskId,
            completedAt,
            createdAt,
            serverTaskCorrelationId,
            map,
            failure,
            false,
            processExecutionId);
        // The event travels as a message on the outcome, so whoever handles the outcome publishes
        // it.
        return ExecutionOutcome.Complete().WithMessages(@event);
    }

    public async Task<ExecutionOutcome> RaiseStartedOrResumedEvent(ExecutionPlan plan,
        CorrelationId serverTaskCorrelationId,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        // WasResumed lets one event type stand for both a first start and a resume.
        var message = new ProcessExecutionStartedOrResumedServiceBusEvent(plan.WasResumed,
            plan.Execution.Id,
            plan.Execution.ExecutionType,
            plan.Execution.SpaceId,
            plan.Execution.ProjectId,
            plan.Execution.ExecutionOwnerId,
            plan.Execution.EnvironmentId,
            plan.Execution.TenantId,
            serverTaskCorrelationId);
        return ExecutionOutcome.Complete().WithMessages(message);
    }

    public async Task<ExecutionOutcome> RaiseCancelledEvent(ExecutionPlan plan,
        ServerTaskId serverTaskId,
        CorrelationId serverTaskCorrelationId,
        IExecutionCancellation executionCancellation,
        Instant createdAt,
        ProcessExecutionId processExecutionId)
    {
        await Task.CompletedTask;
        // A runbook execution returns Complete with no message, so only other execution types
        // produce a cancellation event.
        if (plan.Execution.ExecutionType == ExecutionType.Runbook)
        {
            return ExecutionOutcome.Complete();
        }

        // The event is keyed by a deployment id converted from the plan's modelling execution id.
        var message = new DeploymentCancelledServiceBusEvent(serverTaskId,
            plan.ModellingExecutionId.ToDeploymentId(),
            serverTaskCorrelationId,
            createdAt,
            processExecutionId);
        return ExecutionOutcome.Complete().WithMessages(message);
    }
}
