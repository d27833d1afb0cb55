/*
 * Runs a list of planned executions across a set of parallel slots and folds the slots' outcomes
 * into one result. StartInternal and HandleInternal pass a snapshot of the slots, together with
 * this execution, to the props' slot processor, then reduce the returned outcomes.
 * TryDequeuePlannedExecutions hands out planned executions one at a time from the shared
 * PlannedExecutions under a lock. Errors collect in AllErrors across every Start and Handle round,
 * and a completed erroring outcome under AbortAllActivities sets a flag that stops further
 * dequeues.
 */
using System.Diagnostics.CodeAnalysis;
using NServiceBus;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Orchestration.ServerTasks;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;

namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions
{
    public abstract class OctoParallelForeachExecution<TProps, TExecution, TParallelExecutionSlot> : ReentrantExecution<TProps>
        where TProps : IOctoParallelExecutionsProps
        where TExecution : ReentrantExecution<TProps>
        where TParallelExecutionSlot : ParallelExecutionSlot<TProps, TExecution>
    {
        private readonly object plannedExecutionsDequeueSync = new();

        /// <summary>
        /// Leaves slots and planned executions as the empty lists from the property initialisers.
        /// </summary>
        protected OctoParallelForeachExecution(OnTaskFailure onTaskFailure)
        {
            OnTaskFailure = onTaskFailure;
        }

        protected OctoParallelForeachExecution(List<PlannedExecution<TExecution>> plannedExecutions, OnTaskFailure onTaskFailure,
            int maxParallelism, Func<TParallelExecutionSlot> parallelExecutionSlotFactory)
        {
            // Example: 3 planned executions with maxParallelism 5 give 3 slots, and 10 with
            // maxParallelism 4 give 4. No planned executions give Range(1, 0), so there are no
            // slots.
            var numberOfParallelSlotsNeeded = Math.Min(plannedExecutions.ToList().Count, maxParallelism);

            // Each slot is a fresh object from the factory, and the index from Range is discarded.
            ParallelExecutionSlots = Enumerable.Range(1, numberOfParallelSlotsNeeded)
                .Select(_ => parallelExecutionSlotFactory())
                .ToList();

            OnTaskFailure = onTaskFailure;
            // Copied into a new list, so dequeuing never removes items from the caller's list.
            PlannedExecutions = plannedExecutions.ToList();
        }

        public OnTaskFailure OnTaskFailure { get; private set; }
        public bool ShortCircuitOctoParallelExecution { get; private set; }
        public List<TParallelExecutionSlot> ParallelExecutionSlots { get; private set; } = new();
        public List<PlannedExecution<TExecution>> PlannedExecutions { get; private set; } = new();
        public List<KnownExecutionError> AllErrors { get; private set; } = new();
        public byte[]? DataVersion { get; private set; }

        protected override async Task<ExecutionOutcome> StartInternal(TProps props, IExecutionCancellation executionCancellation)
        {
            // Each slot receives this execution as well as the props and a cancellation.
            var allResults = await props.SlotProcessor.Process(ParallelExecutionSlots.ToArray(),
                (s, ect) => s.Start(props, this, ect), executionCancellation);
            return ProcessExecutionOutcomes(allResults, executionCancellation);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(TProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            var allResults = await props.SlotProcessor.Process(ParallelExecutionSlots.ToArray(),
                (s, ect) => s.Handle(props, message, this, ect), executionCancellation);
            return ProcessExecutionOutcomes(allResults, executionCancellation);
        }

        public void ShortCircuitOctoParallelExecutionIfError(ExecutionOutcome? outcome)
        {
            // Only a completed outcome that carries an error trips the flag, and only under
            // AbortAllActivities. Nothing in this class clears the flag once it is set.
            if (outcome is { Status: ExecutionStatus.Complete, HasError: true }
                && OnTaskFailure == OnTaskFailure.AbortAllActivities)
            {
                ShortCircuitOctoParallelExecution = true;
            }
        }

        /// <summary>
        /// Dequeue using a lock so that only one "thread" gets the next planned execution in a thread-safe way. Not that I trust
        /// this framework which could do anything with "threads"...
        /// Maintains compatibility with tests that manipulate PlannedExecutions property directly.
        /// </summary>
        public bool TryDequeuePlannedExecutions(IExecutionCancellation executionCancellation,
            [NotNullWhen(true)] out PlannedExecution<TExecution>? plannedExecution)
        {
            plannedExecution = null;

            // Checked before taking the lock: after a short circuit or while cancelling, no more
            // work is handed out even if planned executions remain.
            if (ShortCircuitOctoParallelExecution || executionCancellation.IsExecutionCancelling())
            {
                return false;
            }

            lock (plannedExecutionsDequeueSync)
            {
                if (PlannedExecutions.Count == 0)
                {
                    return false;
                }

                // Takes from the front, so planned executions start in list order. RemoveAt(0)
                // shifts the remaining items down.
                plannedExecution = PlannedExecutions[0];
                PlannedExecutions.RemoveAt(0);
                return true;
            }
        }

        ExecutionOutcome ProcessExecutionOutcomes(ExecutionOutcome[] executionOutcomes, IExecutionCancellation executionCancellation)
        {
            CacheErrors(executionOutcomes);
            var executionOutcome = ExecutionOutcome.Aggregate(executionOutcomes);

            // An outcome that is still Executing is returned unchanged, although this round's
            // errors are already in AllErrors.
            if (executionOutcome.Status == ExecutionStatus.Executing)
            {
                return executionOutcome;
            }

            // Cancellation is checked before accumulated errors, so a cancelling outcome wins over
            // a failure.
            if (executionCancellation.IsExecutionCancelling(executionOutcome, out var cancellingOutcome))
            {
                return cancellingOutcome;
            }

            // AllErrors spans every earlier round, so an error cached while other slots were still
            // executing fails the final outcome. The aggregate's messages are carried over.
            if (AllErrors.Count > 0)
            {
                return ExecutionOutcome.Failed(OctoParallelExceptionProcessor.TranslateToTaskCancelledOrActivityFailedException(AllErrors),
                    executionOutcome.Messages.ToArray());
            }

            return executionOutcome;
        }

        void CacheErrors(ExecutionOutcome[] executionOutcomes)
        {
            // Appends rather than replaces. Outcomes with a null ExecutionError add nothing.
            AllErrors.AddRange(executionOutcomes.Where(er => er.ExecutionError is not null).Select(static er => er.ExecutionError!));
        }
    }
}
