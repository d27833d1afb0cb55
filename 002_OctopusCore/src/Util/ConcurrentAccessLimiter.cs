using System;
using System.Threading;

namespace Octopus.Core.Util
{
    /// <summary>
    /// Detects use from more than one thread at a time: a second monitor begun while another is still open throws,
    /// with the message the owner gave. Calls are not serialised.
    /// </summary>
    public class ConcurrentAccessLimiter
    {
        readonly string message;
        int activeMonitors;

        public ConcurrentAccessLimiter(string message)
        {
            this.message = message;
        }

        public IDisposable BeginMonitor()
        {
            if (Interlocked.Increment(ref activeMonitors) > 1)
            {
                Interlocked.Decrement(ref activeMonitors);
                throw new InvalidOperationException(message);
            }

            return new Monitor(this);
        }

        sealed class Monitor : IDisposable
        {
            ConcurrentAccessLimiter? owner;

            public Monitor(ConcurrentAccessLimiter owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                var o = Interlocked.Exchange(ref owner, null);
                if (o != null) Interlocked.Decrement(ref o.activeMonitors);
            }
        }
    }
}
