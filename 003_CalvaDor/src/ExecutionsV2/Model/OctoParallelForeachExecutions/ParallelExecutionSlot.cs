/*
 * One worker in an OctoParallelForeachExecution. It pulls planned executions from the parent's
 * queue and runs them one after another, parking on any that reports Executing until a matching
 * message resumes it. Start and Handle both go through ProgressExecution and
 * ProcessExecutionOutcome. Those record each outcome, log errors, finish the task log for any
 * status other than Executing, and pass the outcome to the parent for short-circuiting. Outcomes
 * build up between suspensions and are aggregated when the slot parks or its queue runs dry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions
{
    public abstract class ParallelExecutionSlot<TProps, TExecution>
        where TProps : IOctoParallelExecutionsProps
        where TExecution : ReentrantExecution<TProps>
    {
        /// <summary>
        /// Subclasses decide whether a message is meant for the current execution.
        /// </summary>
        protected abstract bool ShouldHandleMessage(IMessage message);

        /// <summary>
        /// Set when an execution returns Executing, so Handle can resume it; Handle clears it once
        /// that execution finishes.
        /// </summary>
        public PlannedExecution<TExecution> CurrentExecution { get; private set; }

        public byte[] DataVersion { get; private set; }

        /// <summary>
        /// Errors are logged to a task log created for the execution's correlation id. Any status
        /// other than Executing finishes that log, so a log stays open only while its execution is
        /// suspended.
        /// </summary>
        private static void LogIfErrorAndAttemptToFinishTaskLog(ExecutionOutcome outcome, TProps context, CorrelationId correlationId)
        {
            if (outcome.HasError)
            {
                OctoParallelExceptionProcessor.LogException(context.TaskLogFactory.Create(correlationId), outcome.ExecutionError);
            }

            if (outcome.Status != ExecutionOutcomeStatus.Executing)
            {
                context.TaskLogFactory.Finish(context.TaskLogFactory.Create(correlationId));
            }
        }

        public async Task<ExecutionOutcome> Start<TParallelExecutionSlot>(TProps context, OctoParallelForeachExecution<TProps, TExecution, TParallelExecutionSlot> parent, IExecutionCancellation executionCancellation) where TParallelExecutionSlot : ParallelExecutionSlot<TProps, TExecution>
        {
            // Takes executions until TryDequeuePlannedExecutions returns false.
            while (parent.TryDequeuePlannedExecutions(executionCancellation, out var plannedExecution))
            {
                var (outcome, correlationId) = await ProgressExecution(plannedExecution, (workItem, ct) => workItem.Start(context, ct), executionCancellation);

                var result = ProcessExecutionOutcome(plannedExecution, outcome, context, parent, correlationId);
                // A non-null result means the execution is suspended, so the slot returns
                // Executing and stops dequeuing until a message resumes it.
                if (result != null)
                {
                    return result;
                }
            }

            // The queue is exhausted, so aggregate every outcome recorded since the last
            // suspension. For example, if a Handle finishes the parked execution and two more then
            // complete, this aggregate covers all three outcomes.
            return ExecutionOutcome.Aggregate(allExecutionOutcomes.ToArray());
        }

        public async Task<ExecutionOutcome> Handle<TParallelExecutionSlot>(TProps context, IMessage message, OctoParallelForeachExecution<TProps, TExecution, TParallelExecutionSlot> parent, IExecutionCancellation executionCancellation) where TParallelExecutionSlot : ParallelExecutionSlot<TProps, TExecution>
        {
            // With no current execution, or one already completed, the slot has nothing waiting
            // and reports Complete with no messages.
            if (CurrentExecution == null || CurrentExecution.GetWorkItemOrThrow().IsCompleted)
            {
                return ExecutionOutcome.Complete([]);
            }

            // Messages for other slots leave this slot Executing without touching its execution.
            if (!ShouldHandleMessage(message))
            {
                return ExecutionOutcome.Executing([]);
            }

            var (outcome, correlationId) = await ProgressExecution(CurrentExecution, (workItem, ct) => workItem.Handle(context, message, ct), executionCancellation);

            var result = ProcessExecutionOutcome(CurrentExecution, outcome, context, parent, correlationId);
            if (result != null)
            {
                return result;
            }

            // The parked execution has finished, so clear it and return to the queue. Its outcome,
            // already recorded, becomes part of the aggregate that Start returns.
            CurrentExecution = null;
            return await Start(context, parent, executionCancellation);
        }

        /// <summary>
        /// Fetches the work item, throwing if it is absent, applies the start or handle delegate,
        /// and pairs the outcome with the planned execution's correlation id for logging.
        /// </summary>
        private static async Task<(ExecutionOutcome outcome, CorrelationId correlationId)> ProgressExecution(PlannedExecution<TExecution> plannedExecution, Func<ReentrantExecution<TProps>, IExecutionCancellation, Task<ExecutionOutcome>> actionToProgressExecution, IExecutionCancellation executionCancellation)
        {
            var workItem = plannedExecution.GetWorkItemOrThrow();
            var outcome = await actionToProgressExecution(workItem, executionCancellation);
            return (outcome, plannedExecution.CorrelationId);
        }

        /// <summary>
        /// Outcomes gathered since the last suspension; the list is cleared only when an Executing
        /// outcome is returned.
        /// </summary>
        private readonly List<ExecutionOutcome> allExecutionOutcomes = new();

        private ExecutionOutcome ProcessExecutionOutcome<TParallelExecutionSlot>(PlannedExecution<TExecution> currentExecution, ExecutionOutcome executionOutcome, TProps context, OctoParallelForeachExecution<TProps, TExecution, TParallelExecutionSlot> parent, CorrelationId correlationId) where TParallelExecutionSlot : ParallelExecutionSlot<TProps, TExecution>
        {
            allExecutionOutcomes.Add(executionOutcome);

            LogIfErrorAndAttemptToFinishTaskLog(executionOutcome, context, correlationId);

            // Every outcome, successful or not, goes to the parent so it can decide whether to
            // short-circuit the remaining work.
            parent.ShortCircuitOctoParallelExecutionIfError(executionOutcome);

            // On Executing, remember the execution so Handle can resume it. Then return Executing
            // with the aggregated error and messages, and reset the list so they are not reported
            // twice.
            if (executionOutcome.Status == ExecutionOutcomeStatus.Executing)
            {
                CurrentExecution = currentExecution;
                var aggregatedExecutionOutcome = ExecutionOutcome.Aggregate(allExecutionOutcomes.ToArray());
                allExecutionOutcomes.Clear();
                return ExecutionOutcome.Executing(aggregatedExecutionOutcome.ExecutionError, aggregatedExecutionOutcome.Messages.ToArray());
            }

            // Null tells the caller to move on to the next planned execution.
            return null;
            
        }
    }
}
