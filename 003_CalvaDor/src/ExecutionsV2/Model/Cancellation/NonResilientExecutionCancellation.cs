/*
 * Cancellation in which execution cancelling is just the operation token's state, so the two
 * signals can never differ.
 */
using System.Threading;

namespace CalvaDor.ExecutionsV2.Model.Cancellation;

public class NonResilientExecutionCancellation : IExecutionCancellation
{
    public NonResilientExecutionCancellation(CancellationToken operationCancellationToken)
        => OperationCancellationToken = operationCancellationToken;

    public CancellationToken OperationCancellationToken { get; }

    public bool IsExecutionCancelling() => OperationCancellationToken.IsCancellationRequested;
}
