/*
 * Exposes a cancellation token and lets callers cancel, optionally giving a reason.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.Tasks
{
    public interface ICancellable
    {
        CancellationToken CancellationToken { get; }
        void Cancel();
        void Cancel(string reason);
    }
}
