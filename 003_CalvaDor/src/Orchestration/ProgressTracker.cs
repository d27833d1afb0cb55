/*
 * Reports counted progress of a batch of work to the Octopus log. Begin sets the message format
 * and the expected total. Increment counts one item and logs the truncated percentage, and
 * Complete logs 100 percent with the last counts. Both take the lock, and each update is written
 * within the log context captured at construction.
 */
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration
{
    public class ProgressTracker
    {
        readonly object sync = new object();
        readonly ILogWithContext log = Log.Octopus();
        readonly LogContext context;

        int currentValue, total;
        string messageFormat;

        public ProgressTracker(LogContext context = null)
        {
            // Without a passed context, the context current at creation is kept, so later updates
            // from any thread go to the creator's block.
            this.context = context ?? log.CurrentContext;
        }

        public void Begin(string messageFormat, int totalExpected)
        {
            this.messageFormat = messageFormat;
            currentValue = 0;
            total = totalExpected;
        }

        public void Increment()
        {
            lock (sync)
            {
                currentValue++;
                // The percentage is truncated, not rounded: 3 of 4 gives 75, and 2 of 3 gives 66.
                var precision = (int)((currentValue / (double)total) * 100);

                using (log.WithinBlock(context))
                {
                    log.UpdateProgressFormat(precision, messageFormat, currentValue, total);
                }
            }
        }

        public void Complete()
        {
            lock (sync)
            {
                using (log.WithinBlock(context))
                {
                    log.UpdateProgressFormat(100, messageFormat, currentValue, total);
                }
            }
        }
    }
}
