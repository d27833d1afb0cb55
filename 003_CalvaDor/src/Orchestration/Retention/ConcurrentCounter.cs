/*
 * Integer counter starting at zero, whose increments are atomic through Interlocked, so parallel
 * callers do not lose updates.
 */
using System.Threading;

namespace CalvaDor.Orchestration.Retention
{
    public class ConcurrentCounter
    {
        int value;

        public void Increment()
        {
            Interlocked.Increment(ref value);
        }

        public int Value => value;
    }
}
