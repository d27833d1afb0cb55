/*
 * Exposes the token of a CancellationTokenSource supplied by the caller and cancels that source on
 * request; Cancel(reason) stores the reason before cancelling.
 */
using System.Threading;

namespace Octopus.Core.Tasks
{
    public class OctoCancel(CancellationTokenSource cancellationTokenSource) : ICancellable
    {
        private string cancellationReason;

        public CancellationToken CancellationToken { get; } = cancellationTokenSource.Token;

        public void Cancel(string reason)
        {
            cancellationReason = reason;
            Cancel();
        }
        
        public void Cancel()
        {
            cancellationTokenSource.Cancel();
        }
    }
}
