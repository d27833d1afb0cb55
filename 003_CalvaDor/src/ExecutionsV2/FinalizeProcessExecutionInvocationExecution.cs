/*
 * Finishes a process execution in two stages: it first releases package workers through a nested
 * ReleasePackageWorkersExecution, then completes the deployment according to the CompletionType
 * picked by a factory method. Start creates the nested execution, and Handle forwards later
 * messages to it for as long as it exists. When the nested execution reports complete, the field
 * is cleared and the branch for the completion type runs. Each branch logs a summary, may queue a
 * delayed delete command, and reports success, cancellation or failure to the completion strategy.
 * Messages from every stage are collected on the returned outcome.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using NodaTime;
using NServiceBus;
using Octopus.Core.Properties;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.Summary;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.V2;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2
{
    public class FinalizeProcessExecutionInvocationExecution
    {
        public FinalizeProcessExecutionInvocationExecutionId Id { get; private set; }
        public byte[] DataVersion { get; private set; }
        /// <summary>
        /// Selects the branch in ProgressToCompletingDeployment, and in the cancellation branch
        /// decides whether RaiseCancelledEvent is called.
        /// </summary>
        public CompletionType CompletionType { get; private set; }

        /// <summary>
        /// Set only through ForFailure; the Failed branch requires it and throws
        /// InvalidExecutionStateException when it is null.
        /// </summary>
        public Model.KnownExecutionError? Error { get; private set; }

        /// <summary>
        /// Assigned in ProgressWithReleasePackageWorkers and set back to null once its outcome is
        /// complete; Handle treats null as nothing left to forward.
        /// </summary>
        public ReleasePackageWorkersExecution? ReleasePackageWorkersExecution { get; private set; }

        /// <summary>
        /// Leaves Error null, so a Failed completion type built here reaches the Failed branch
        /// without an error and throws there.
        /// </summary>
        public FinalizeProcessExecutionInvocationExecution(FinalizeProcessExecutionInvocationExecutionId id, CompletionType completionType)
        {
            Id = id;
            CompletionType = completionType;
        }

        /// <summary>
        /// Gives each instance built by the factory methods a new id.
        /// </summary>
        FinalizeProcessExecutionInvocationExecution(CompletionType completionType, KnownExecutionError? error)
        {
            Id = new FinalizeProcessExecutionInvocationExecutionId();
            CompletionType = completionType;
            Error = error;
        }

        public static FinalizeProcessExecutionInvocationExecution ForSuccess()
        {
            return new FinalizeProcessExecutionInvocationExecution(CompletionType.Completed, null);
        }

        public static FinalizeProcessExecutionInvocationExecution ForCancellation()
        {
            return new FinalizeProcessExecutionInvocationExecution(CompletionType.Cancelled, null);
        }

        /// <summary>
        /// Runs the same cancellation path as ForCancellation but skips RaiseCancelledEvent; the
        /// result is still ExecutionCancelled plus a ProcessExecutionCancelledServiceBusEvent.
        /// </summary>
        public static FinalizeProcessExecutionInvocationExecution ForCancellationButDoNotRaiseCancelledDeploymentEvent()
        {
            return new FinalizeProcessExecutionInvocationExecution(CompletionType.CancelledButDoNotRaiseCancelledDeploymentEvent, null);
        }

        public static FinalizeProcessExecutionInvocationExecution ForFailure(KnownExecutionError error)
        {
            return new FinalizeProcessExecutionInvocationExecution(CompletionType.Failed, error);
        }

        public async Task<ExecutionOutcome> Start(ProcessCompletionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            return await ProgressWithReleasePackageWorkers(props, executionCancellation);
        }

        /// <summary>
        /// If worker release has already finished or never started, the message is not used and
        /// Executing is returned.
        /// </summary>
        public async Task<ExecutionOutcome> Handle(ProcessCompletionExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            // The delayed token is also the one passed to the worker-lease lookup, so that lookup
            // gets the same grace period after cancellation.
            var extendedExecutionCancellation = await DelayedCancellationToken(props, executionCancellation);
            
            if (ReleasePackageWorkersExecution != null)
            {
                var releasePackageWorkersProps = await CreateReleasePackageWorkersProps(props, extendedExecutionCancellation.OperationCancellationToken);
                var releasePackageWorkersOutcome = await ReleasePackageWorkersExecution.Handle(releasePackageWorkersProps, message, extendedExecutionCancellation);

                return await ProcessReleasePackageWorkersOutcome(releasePackageWorkersOutcome, props, extendedExecutionCancellation);
            }

            return ExecutionOutcome.Executing();
        }

        async Task<ExecutionOutcome> ProgressWithReleasePackageWorkers(ProcessCompletionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            var extendedExecutionCancellation = await DelayedCancellationToken(props, executionCancellation);
            
            // The nested execution takes its correlation id from the server task log, which ties
            // its logging to the same task.
            ReleasePackageWorkersExecution = ReleasePackageWorkersExecution.Create(props.ServerTaskLog.CorrelationId.ToCorrelationId());
            var releasePackageWorkersOutcome = await ReleasePackageWorkersExecution.Start(await CreateReleasePackageWorkersProps(props, extendedExecutionCancellation.OperationCancellationToken), extendedExecutionCancellation);
            return await ProcessReleasePackageWorkersOutcome(releasePackageWorkersOutcome, props, extendedExecutionCancellation);
        }

        async Task<ExecutionOutcome> ProcessReleasePackageWorkersOutcome(ExecutionOutcome releasePackageWorkersOutcome, ProcessCompletionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // An incomplete outcome is returned unchanged, and the field stays set so later
            // messages reach the nested execution through Handle.
            if (!releasePackageWorkersOutcome.IsComplete)
            {
                return releasePackageWorkersOutcome;
            }

            // Clearing the field first makes any later Handle call return Executing instead of
            // forwarding to a finished release.
            ReleasePackageWorkersExecution = null;
            // Messages the release produced are appended to the completion outcome so they still
            // go out with it.
            return (await ProgressToCompletingDeployment(props, executionCancellation)).WithMessages(releasePackageWorkersOutcome.Messages);
        }

        async Task<ExecutionOutcome> ProgressToCompletingDeployment(ProcessCompletionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            switch (CompletionType)
            {
                case CompletionType.Completed:
                    return await DeploymentCompleted(props.Planner, props, executionCancellation);
                case CompletionType.Cancelled:
                case CompletionType.CancelledButDoNotRaiseCancelledDeploymentEvent:
                    return await FinaliseDeploymentDueToCancellation(props, executionCancellation);
                case CompletionType.Failed:
                    return await FinaliseDeploymentDueToFailure(props, executionCancellation);
                default:
                    // A completion type with no case here fails loudly instead of leaving the
                    // execution unfinished.
                    throw new NotImplementedException();
            }
        }

        async Task<ExecutionOutcome> DeploymentCompleted(BaseExecutionPlanner planner, ProcessCompletionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            var completedAt = props.OctopusInstanceEnvironment.Clock.GetCurrentInstant();
            // Both timestamps go to the updating strategy, with completion taken from the instance
            // clock at this moment.
            var outcome = await PostExecution(planner, props, props.Plan, completedAt, props.Created, executionCancellation);

            if (outcome.HasError)
            {
                // A failed post-execution step is reported as an error completion, and success is
                // never signalled.
                var messages = await CompleteWithError(props, outcome.ExecutionError!, executionCancellation.OperationCancellationToken);
                return outcome.WithMessages(messages);
            }

            // A paused execution keeps the outcome of Pause and is not reported as successful, so
            // it can carry on later.
            if (!props.IsPaused)
            {
                var messages = await CompleteWithSuccess(props, executionCancellation.OperationCancellationToken);
                outcome = outcome.WithMessages(messages);
            }

            return outcome;
        }

        async Task<ExecutionOutcome> FinaliseDeploymentDueToCancellation(ProcessCompletionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            var outcome = ExecutionOutcome.Complete();

            if (CompletionType != CompletionType.CancelledButDoNotRaiseCancelledDeploymentEvent)
            {
                // Raising the cancelled event gets only a one-minute grace period after
                // cancellation, compared with the five-minute default.
                var extendedExecutionCancellation = await DelayedCancellationToken(props, executionCancellation, 1);
                outcome = await props.Seams.ExecutionUpdatingStrategy.RaiseCancelledEvent(
                    props.Plan,
                    props.ServerTaskId,
                    props.ServerTaskLog.CorrelationId.ToCorrelationId(),
                    extendedExecutionCancellation,
                    props.Created,
                    props.ProcessExecutionId);
            }

            // An error from raising the event wins over the cancelled result; otherwise
            // ExecutionCancelled is used and keeps the messages already gathered.
            outcome = outcome.HasError
                ? outcome
                : ExecutionOutcome.ExecutionCancelled().WithMessages(outcome.Messages);

            var cancelledEvent = new ProcessExecutionCancelledServiceBusEvent(props.ProcessExecutionId);
            // Completion uses the undelayed token, so the feature-toggle check stops as soon as
            // the operation is cancelled.
            var messages = await CompleteWithCancellation(props, executionCancellation.OperationCancellationToken);
            return outcome
                .WithMessages(messages)
                .WithMessages(cancelledEvent);
        }

        public async Task<List<IMessage>> CompleteWithCancellation(ProcessCompletionExecutionProps props, CancellationToken operationCancellationToken)
        {
            // Cancellation is reported to the completion strategy as an error built by
            // CreateCancelledError.
            return await CompleteWithError(props, KnownExecutionError.CreateCancelledError(), operationCancellationToken);
        }

        async Task<ExecutionOutcome> FinaliseDeploymentDueToFailure(ProcessCompletionExecutionProps props, IExecutionCancellation executionCancellation)
        {
            if (Error == null)
            {
                throw new InvalidExecutionStateException("Error must be set.");
            }

            var messages = await CompleteWithError(props, Error, executionCancellation.OperationCancellationToken);
            return ExecutionOutcome.Failed(Error)
                .WithMessages(messages);
        }

        /// <summary>
        /// Leases are resolved from the stored lease references on every call, and a new
        /// SequentialSlotProcessor is created each time.
        /// </summary>
        async Task<ReleasePackageWorkersProps> CreateReleasePackageWorkersProps(ProcessCompletionExecutionProps processExecutionProps, CancellationToken operationCancellationToken) => new(
            await processExecutionProps.Seams.WorkerLeasesProvider.GetWorkerLeases(processExecutionProps.WorkerLeases, operationCancellationToken),
            processExecutionProps.Plan.State,
            processExecutionProps.TaskLogFactory,
            processExecutionProps.ServerTaskId,
            processExecutionProps.ServerTaskLog,
            new SequentialSlotProcessor(),
            processExecutionProps.ProcessExecutionId,
            processExecutionProps.Seams.ReleasePackageLocksOnWorkerStrategy,
            processExecutionProps.Seams.DischargePackageWorkerStrategy);

        /// <summary>
        /// Wraps the incoming cancellation so that, once the operation token fires, the returned
        /// token cancels only after the given number of minutes (five unless a caller passes
        /// another value, as the cancelled-event path passes 1). The source token's registration is
        /// kept after this method returns, so a cancellation arriving later is still
        /// forwarded.
        /// </summary>
        async Task<IExecutionCancellation> DelayedCancellationToken(ProcessCompletionExecutionProps props, IExecutionCancellation executionCancellation, int cancellationTokenDelayInMinutes = 5)
        {
            // Deployments marked as cancelled should have a delay before invocation to allow deployments started afterwards to have locks instead of it completing the lock acquisition

            var cts = new CancellationTokenSource();
            // When the operation token fires at time T, the returned token fires at T plus the
            // delay, for example T+5 minutes by default. Register runs the callback at once if the
            // token is already cancelled.
            executionCancellation.OperationCancellationToken.Register(() =>
            {
                cts.CancelAfter(TimeSpan.FromMinutes(cancellationTokenDelayInMinutes));
            });
            
            // The cancelling flag comes from props and is unchanged; only the token is replaced by
            // the delayed one.
            return props.Seams.GetExecutionCancellation(props.IsCancelling, cts.Token);
        }

        async Task<List<IMessage>> CompleteWithError(ProcessCompletionExecutionProps props, KnownExecutionError error, CancellationToken operationCancellationToken)
        {
            // Summary logging and the optional delete command come before the error is reported to
            // the completion strategy.
            var messages = await CompleteExecution(props, operationCancellationToken);
            props.Seams.ExecutionCompletionStrategy.CompleteWithError(props.ServerTaskLog, props.TaskLogFactory, error);

            return messages;
        }

        async Task<List<IMessage>> CompleteWithSuccess(ProcessCompletionExecutionProps props, CancellationToken operationCancellationToken)
        {
            var messages = await CompleteExecution(props, operationCancellationToken);
            props.Seams.ExecutionCompletionStrategy.CompleteWithSuccess(props.ServerTaskLog, props.TaskLogFactory);

            return messages;
        }

        async Task<List<IMessage>> CompleteExecution(ProcessCompletionExecutionProps props, CancellationToken operationCancellationToken)
        {
            // The summary is logged for every completion path, whether success, error or
            // cancellation.
            ExecutionCompletionSummaryLogger.LogExecutionSummary(props, props.ProcessExecutionId, props.Plan.Execution, props.ExecutionMetrics, props.ServerTaskId);

            var messages = new List<IMessage>();

            if (await props.ExecutionFeatureToggles.DeleteProcessExecutionAfterCompletionFeatureToggle.IsEnabled(operationCancellationToken))
            {
                // The value is read in minutes; the fallback 10080 is 7 × 24 × 60.
                var delay = EnvironmentVariables.TryGet<int>("OCTOPUS__Task_V2_Delete_Completed_Process_Execution_Delay_m") ?? 10080; // default delay is 7 days
                var deleteExecution = new DeleteProcessExecutionCommand(props.ProcessExecutionId);
                // The delete command is wrapped in a delayed command, so the process execution is
                // removed only after the delay.
                var delayedExecutionMessage = new DelayedCommand(deleteExecution, TimeSpan.FromMinutes(delay));

                messages.Add(delayedExecutionMessage);
            }

            return messages;
        }

        async Task<ExecutionOutcome> PostExecution(
            BaseExecutionPlanner planner,
            ProcessCompletionExecutionProps props,
            ExecutionPlan plan,
            Instant completedAt,
            Instant createdAt,
            IExecutionCancellation executionCancellation)
        {
            var taskContext = props.TaskContext;
            var executionUpdatingStrategy = props.Seams.ExecutionUpdatingStrategy;

            // Remaining steps are marked cancelled before any pause or completion, and an error
            // from that step ends the method with Failed.
            if (executionCancellation.IsExecutionCancelling())
            {
                var error = await planner.MarkRemainingStepsAsCanceled(props.ServerTaskLog, executionCancellation);
                if (error != null)
                {
                    return ExecutionOutcome.Failed(error);
                }
            }

            if (props.IsPaused)
            {
                // Pausing returns before CompleteExecution and planner.Complete, so neither runs
                // for a paused execution.
                return await executionUpdatingStrategy.Pause(plan, props.ProcessExecutionId, executionCancellation);
            }

            var completeOutcome = await executionUpdatingStrategy.CompleteExecution(plan, taskContext.TaskId.ToServerTaskId(), props.ServerTaskLog.CorrelationId.ToCorrelationId(), completedAt, createdAt, props.ProcessExecutionId, executionCancellation);
            var completePlannerOutcome = planner.Complete(props.ServerTaskLog);

            // Both the strategy's completion outcome and the planner's completion outcome feed
            // into the single returned result.
            return ExecutionOutcome.Aggregate(completeOutcome, completePlannerOutcome);
        }
    }
}
