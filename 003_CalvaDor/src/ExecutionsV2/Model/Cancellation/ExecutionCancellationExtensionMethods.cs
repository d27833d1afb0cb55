/*
 * Extension helpers over IExecutionCancellation. Two of them turn the execution-cancelling check
 * into a Try-style result that hands back a cancelled ExecutionOutcome. The third treats a
 * cancelled operation token as cancelling too.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.ExecutionsV2.Model.Cancellation;

public static class ExecutionCancellationExtensionMethods
{
    public static bool IsExecutionCancelling(
        this IExecutionCancellation executionCancellation,
        [MaybeNullWhen(false)] out ExecutionOutcome failureOutcome)
    {
        if (executionCancellation.IsExecutionCancelling())
        {
            failureOutcome = ExecutionOutcome.ExecutionCancelled();
            return true;
        }

        // MaybeNullWhen(false) tells callers that failureOutcome is non-null only when the method
        // returns true.
        failureOutcome = null;
        return false;
    }

    public static bool IsExecutionCancelling(
        this IExecutionCancellation executionCancellation,
        ExecutionOutcome previousOutcome,
        [MaybeNullWhen(false)] out ExecutionOutcome failureOutcome)
    {
        if (executionCancellation.IsExecutionCancelling())
        {
            // Same as the overload above, except that the cancelled outcome is built with
            // WithMessagesFrom(previousOutcome).
            failureOutcome = ExecutionOutcome.ExecutionCancelled().WithMessagesFrom(previousOutcome);
            return true;
        }

        failureOutcome = null;
        return false;
    }

    /// <summary>
    /// True if either signal is set. For NonResilientExecutionCancellation both checks read the
    /// same token, so this equals IsExecutionCancelling.
    /// </summary>
    public static bool IsCancellingForAnyReason(this IExecutionCancellation executionCancellation)
        => executionCancellation.IsExecutionCancelling() ||
           executionCancellation.OperationCancellationToken.IsCancellationRequested;
}
