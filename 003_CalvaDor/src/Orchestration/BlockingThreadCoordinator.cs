/*
 * Lets threads wait on a named signal: Pause blocks until Pulse is called with the same key, the
 * timeout passes, or Dispose sets the shared finished event. That event stays set, so it wakes
 * every current and later waiter. Each key maps to one auto-reset event, so a Pulse releases one
 * waiting thread, or the next Pause if none is waiting.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace CalvaDor.Orchestration
{
    public class BlockingThreadCoordinator : IBlockingThreadCoordinator
    {
        readonly ConcurrentDictionary<string, AutoResetEvent> waitHandles = new ConcurrentDictionary<string, AutoResetEvent>();
        readonly ManualResetEvent finished = new ManualResetEvent(false);

        public void Pulse(string key)
        {
            GetWaitHandle(key).Set();
        }

        public void Pause(string key, int millsecondsTimeout)
        {
            var handle = GetWaitHandle(key);
            // The result of WaitAny is discarded, so a caller can't tell a pulse from a timeout or
            // disposal.
            WaitHandle.WaitAny(new WaitHandle[] {handle, finished}, millsecondsTimeout);
        }

        public void Pause(string key, System.TimeSpan timeout)
        {
            var handle = GetWaitHandle(key);
            WaitHandle.WaitAny(new WaitHandle[] {handle, finished}, timeout);
        }

        public void Dispose()
        {
            finished.Set();
        }

        AutoResetEvent GetWaitHandle(string key)
        {
            return waitHandles.GetOrAdd(key, new AutoResetEvent(false));
        }
    }
}
