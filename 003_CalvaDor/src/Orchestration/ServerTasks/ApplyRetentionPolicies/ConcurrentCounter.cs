/*
 * Keeps an integer count that several threads can raise at once without losing increments.
 */
using System.Threading;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies
{
    public class ConcurrentCounter
    {
        int value;
        public int Value => value;

        public void Increment()
        {
            Interlocked.Increment(ref value);
        }
    }
}
