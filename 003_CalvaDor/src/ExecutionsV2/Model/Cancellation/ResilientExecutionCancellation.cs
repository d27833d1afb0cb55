/*
 * Cancellation whose execution-cancelling flag is fixed at construction and independent of the
 * operation token. A cancelled token alone does not make IsExecutionCancelling return true.
 */
using System.Diagnostics;
using System.Threading;

namespace CalvaDor.ExecutionsV2.Model.Cancellation;

/// <summary>
/// Shows the fixed flag when the object is inspected in the debugger.
/// </summary>
[DebuggerDisplay("IsExecutionCancelling: {isExecutionCancelling}")]
public class ResilientExecutionCancellation : IExecutionCancellation
{
    private readonly bool isExecutionCancelling;

    public ResilientExecutionCancellation(bool isExecutionCancelling, CancellationToken operationCancellationToken)
    {
        this.isExecutionCancelling = isExecutionCancelling;
        OperationCancellationToken = operationCancellationToken;
    }
    public CancellationToken OperationCancellationToken { get; }
    public bool IsExecutionCancelling() => isExecutionCancelling;
}
