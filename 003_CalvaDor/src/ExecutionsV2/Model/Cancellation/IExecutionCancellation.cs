/*
 * Reports whether an execution is cancelling and gives a token for the current operation; the
 * Factory delegate builds an instance from those two values.
 */
using System.Threading;

namespace CalvaDor.ExecutionsV2.Model.Cancellation;

public interface IExecutionCancellation
{
    bool IsExecutionCancelling();
    CancellationToken OperationCancellationToken { get; }

    public delegate IExecutionCancellation Factory(bool isCancelling, CancellationToken operationCancellationToken);
}
