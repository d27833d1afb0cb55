/*
 * An immutable result value returned by each execution step, pairing a status with an optional
 * error, outgoing bus messages and typed results. Factory methods build the common cases, and the
 * with-based helpers return copies, so an outcome can be extended as it passes back up through
 * nested executions. A failure is status Complete plus an error, so callers tell success from
 * failure with HasSucceeded and HasFailed rather than by status alone. Aggregate merges several
 * outcomes into one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    [DebuggerDisplay("Status: {" + nameof(Status) + "}, Messages: {" + nameof(Messages) + ".Count}")]
    public sealed record ExecutionOutcome
    {
        /// <summary>
        /// Starts with empty message and result collections; only Aggregate and the with-copies put
        /// anything into them.
        /// </summary>
        private ExecutionOutcome(ExecutionStatus status, KnownExecutionError? executionError)
        {
            Status = status;
            ExecutionError = executionError;
            Messages = Array.Empty<IMessage>();
            Results = Array.Empty<ExecutionResult>();
        }

        public static ExecutionOutcome Complete()
        {
            return new ExecutionOutcome(ExecutionStatus.Complete, null);
        }
        
        public static ExecutionOutcome Failed(KnownExecutionError executionError)
        {
            // A failure uses status Complete: the step is finished, and the attached error marks
            // it as failed.
            return new ExecutionOutcome(ExecutionStatus.Complete, executionError);
        }

        public static ExecutionOutcome Executing()
        {
            return new ExecutionOutcome(ExecutionStatus.Executing, null);
        }
        
        /// <summary>
        /// Keeps the step running while it carries an error; HasFailed stays false because the
        /// status is not Complete.
        /// </summary>
        public static ExecutionOutcome Executing(KnownExecutionError executionError)
        {
            return new ExecutionOutcome(ExecutionStatus.Executing, executionError);
        }

        public static ExecutionOutcome Executing(ExecutionOutcome outcome)
        {
            // Copies the messages, results and error unchanged and only reopens the status.
            return outcome with { Status = ExecutionStatus.Executing };
        }

        public static ExecutionOutcome ExecutionCancelled()
        {
            return Failed(KnownExecutionError.CreateCancelledError());
        }

        /// <summary>
        /// The status is Executing if any input is Executing. The error is the first non-null one
        /// in input order, and messages and results are concatenated in input order. Example:
        /// (Complete, no error, 1 message) plus (Executing, error E, 2 messages) gives Executing
        /// with error E and 3 messages. With no inputs the result is Complete, with no error and
        /// empty collections.
        /// </summary>
        public static ExecutionOutcome Aggregate(params ExecutionOutcome[] outcomes)
        {
            var allMessages = outcomes.SelectMany(r => r.Messages).ToArray();
            var allResults = outcomes.SelectMany(r => r.Results).ToArray();
            return new ExecutionOutcome(outcomes.Any(r => r.Status == ExecutionStatus.Executing) ?  ExecutionStatus.Executing : ExecutionStatus.Complete,
                outcomes.Where(r => r.ExecutionError != null).Select(r => r.ExecutionError!).FirstOrDefault())
            {
                Messages = allMessages,
                Results = allResults
            };
        }

        public static ExecutionOutcome FromResult<TValue>(Result<TValue> result)
        {
            // The result's value is discarded; only its error decides the outcome.
            if (result.HasError)
                return Failed(result.Error);
            return Complete();
        }

        public static ExecutionOutcome FromPossibleError(KnownExecutionError? knownExecutionError)
        {
            if (knownExecutionError != null)
                return Failed(knownExecutionError);
            return Complete();
        }

        public ExecutionOutcome WithMessages(IEnumerable<IMessage> messagesToAdd)
        {
            // Appends after the existing messages, keeping their order.
            return this with { Messages = [.. Messages, .. messagesToAdd] };
        }
        
        public ExecutionOutcome WithMessages(IMessage message)
        {
            return this with { Messages = [.. Messages, message] };
        }

        /// <summary>
        /// Turns any exception from the delegate into a Failed outcome instead of letting it
        /// propagate, including cancellation exceptions raised through the token.
        /// </summary>
        public static async Task<ExecutionOutcome> CreateOutcomeForNonResilientExecutionAsync(
            Func<CancellationToken, Task> nonResilientExecution,
            CancellationToken cancellationToken)
        {
            try
            {
                await nonResilientExecution.Invoke(cancellationToken);
                return ExecutionOutcome.Complete();
            }
            catch (Exception e)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.Create(e));
            }
        }

        public static ExecutionOutcome CreateOutcomeForNonResilientExecution(Action nonResilientExecution)
        {
            try
            {
                nonResilientExecution.Invoke();
                return ExecutionOutcome.Complete();
            }
            catch (Exception e)
            {
                return ExecutionOutcome.Failed(KnownExecutionError.Create(e));
            }
        }

        public bool IsComplete => Status == ExecutionStatus.Complete;

        /// <summary>
        /// True only for a finished step with no error; an Executing outcome is neither succeeded
        /// nor failed.
        /// </summary>
        public bool HasSucceeded => Status == ExecutionStatus.Complete && !HasError;
        
        [MemberNotNullWhen(true, nameof(ExecutionError))]
        public bool HasError => ExecutionError != null;
        
        public ExecutionStatus Status { get; private init; }
        public KnownExecutionError? ExecutionError { get; private init; }
        public IReadOnlyCollection<IMessage> Messages { get; private init; }

        public IReadOnlyList<ExecutionResult> Results { get; private init; }
        
        /// <summary>
        /// Keeps the status, messages and results. A Failed outcome cleared this way reads as
        /// succeeded, because its status is already Complete.
        /// </summary>
        public ExecutionOutcome ClearError()
        {
            return this with { ExecutionError = null };
        }

        [MemberNotNullWhen(true, nameof(ExecutionError))]
        public bool HasFailed => Status == ExecutionStatus.Complete && HasError;
    }

    public static class ExecutionOutcomeExtensionMethods
    {
        public static ExecutionOutcome WithMessagesFrom(this ExecutionOutcome executionOutcome, ExecutionOutcome messagesToAdd)
            => executionOutcome.WithMessages(messagesToAdd.Messages);
        
        /// <summary>
        /// Returns the first result assignable to TResult and throws InvalidExecutionStateException
        /// when there is none, so callers need no null check.
        /// </summary>
        public static TResult GetRequiredResult<TResult>(this ExecutionOutcome executionOutcome)
        {
            var result = executionOutcome.Results.OfType<TResult>().FirstOrDefault();

            if (result == null)
                throw new InvalidExecutionStateException(
                    $"We expected a result of type {typeof(TResult).Name}");

            return result;
        }
    }
}
