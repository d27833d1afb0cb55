using System;
using System.Threading;

namespace Octopus.Core.Tasks
{
    public static class CancellationTokenExtensionMethods
    {
        /// <summary>
        /// Sleeps for the given duration unless cancellation is triggered
        /// </summary>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <param name="duration">The duration to sleep</param>
        public static void SleepUnlessCancelled(this CancellationToken cancellationToken, TimeSpan duration)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // WaitOne returns early when the token is signalled. No exception is thrown on
                // cancellation, so callers must check the token afterwards.
                cancellationToken.WaitHandle.WaitOne(duration);
            }
            catch (ObjectDisposedException)
            {
                // Ignore CancellationTokenSource.Dispose() called immediately after CancellationTokenSource.Cancel()
            }
        }
    }
}
