/*
 * Tracks a long-running operation driven by progress updates and periodic verify commands.
 * StartLongRunningOperation resets the counters and returns the start side effect plus a delayed
 * verify command built from the current update count. When that command comes back,
 * VerifyStillExecutingLongRunningOperation completes, reschedules if more updates arrived since
 * the snapshot, or fails the operation as stopped. HandleProgressUpdate buffers each update and
 * processes them in Iteration order starting at 1, leaving later iterations in the buffer until
 * the missing one arrives. The caller owns the buffer list and must keep it between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.ServiceBus.Abstractions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions.LongRunning
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class LongRunningOperation
    {
        /// <summary>
        /// Counts every update received, including buffered ones not yet processed; verify commands
        /// compare against it to detect progress.
        /// </summary>
        public int UpdatesReceivedCount { get; private set; } = 0;
        /// <summary>
        /// Next iteration number to process: 0 until start, set to 1 there and advanced only by
        /// TryIncrementExpectedIteration.
        /// </summary>
        public int ExpectedProgressUpdateIteration { get; private set; }

        public ExecutionOutcome StartLongRunningOperation(
            ISideEffect startSideEffect,
            Func<int, IVerifyLongRunningOperationCommand> createVerifyLongRunningOperationCommand,
            TimeSpan verifyCommandDelay)
        {
            UpdatesReceivedCount = 0;
            ExpectedProgressUpdateIteration = 1;
            return ExecutionOutcome.Executing().WithMessages(startSideEffect).WithMessages(
                CreateDelayedVerifyLongRunningProcessCommand(createVerifyLongRunningOperationCommand, verifyCommandDelay));
        }

        public ExecutionOutcome VerifyStillExecutingLongRunningOperation(
            IVerifyLongRunningOperationCommand verifyLongRunningOperationCommand,
            bool isComplete,
            Func<int, IVerifyLongRunningOperationCommand> createVerifyLongRunningOperationCommand,
            TimeSpan verifyCommandDelay
        )
        {
            if (isComplete)
            {
                return ExecutionOutcome.Complete();
            }

            // Example: a verify command created when the count was 3 now sees 5, so it reschedules
            // with snapshot 5; if the count is still 3, no update arrived during the delay and the
            // operation fails.
            if (UpdatesReceivedCount > verifyLongRunningOperationCommand.UpdatesReceivedCountSnapshot)
            {
                return ExecutionOutcome.Executing().WithMessages(CreateDelayedVerifyLongRunningProcessCommand(
                    createVerifyLongRunningOperationCommand,
                    verifyCommandDelay));
            }

            return ExecutionOutcome.Failed(KnownExecutionError.CreateGeneralError($"Operation has stopped running."));
        }

        public ExecutionOutcome HandleProgressUpdate<TUpdate>(
            TUpdate update,
            List<TUpdate> outOfOrderProgressUpdates,
            Func<TUpdate, ExecutionOutcome> processUpdate
        ) where TUpdate : ILongRunningProcessProgressUpdate
        {
            // Counted before ordering, so even an update that cannot be processed yet counts as
            // progress for the verify check.
            UpdatesReceivedCount++;
            outOfOrderProgressUpdates.Add(update);

            var accumulatedOutcomes = new List<ExecutionOutcome>();

            // ToList takes a snapshot, so the loop can remove from the buffer while iterating.
            // Example: expected is 2 and the buffer holds 3 and 4; when 2 arrives, 2, 3 and 4 are
            // processed in order and removed, whereas a lone 4 would stay buffered.
            foreach (var orderedUpdate in outOfOrderProgressUpdates.OrderBy(s => s.Iteration).ToList())
            {
                // We've already processed or are waiting for processing all the previous updates
                if (!TryIncrementExpectedIteration(orderedUpdate.Iteration))
                {
                    // An out-of-sequence or duplicate iteration stops the drain and stays in the
                    // buffer, and outcomes already gathered in this pass are returned.
                    return accumulatedOutcomes.Count == 0
                        ? ExecutionOutcome.Executing()
                        : ExecutionOutcome.Aggregate(accumulatedOutcomes.ToArray());
                }

                var outcome = processUpdate(orderedUpdate);
                accumulatedOutcomes.Add(outcome);

                // A complete outcome returns at once, leaving this update and any later ones in
                // the buffer.
                if (outcome.IsComplete)
                {
                    return ExecutionOutcome.Aggregate(accumulatedOutcomes.ToArray());
                }

                // Remove the message _after_ we've successfully processed it.
                outOfOrderProgressUpdates.Remove(orderedUpdate);
            }

            return ExecutionOutcome.Aggregate(accumulatedOutcomes.ToArray());
        }

        /// <summary>
        /// Passes the current UpdatesReceivedCount to the factory, so the returned verify command
        /// can later be compared against newer counts.
        /// </summary>
        DelayedCommand CreateDelayedVerifyLongRunningProcessCommand(
            Func<int, IVerifyLongRunningOperationCommand> createVerifyLongRunningOperationCommand,
            TimeSpan verifyCommandDelay
        )
            => new(createVerifyLongRunningOperationCommand(UpdatesReceivedCount), verifyCommandDelay);

        /// <summary>
        /// Only the exact expected iteration advances the counter; a lower, already processed value
        /// or a higher one past a gap returns false.
        /// </summary>
        bool TryIncrementExpectedIteration(int iteration)
        {
            if (iteration != ExpectedProgressUpdateIteration) return false;

            ExpectedProgressUpdateIteration++;
            return true;
        }
    }
}
