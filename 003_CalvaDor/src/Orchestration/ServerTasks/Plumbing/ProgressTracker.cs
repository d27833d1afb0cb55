/*
 * Reports task progress to a task log as a count against an expected total. Begin or Resume must
 * run first to set the message format, total and starting count. Increment and Complete take a
 * lock, but Begin and Resume do not.
 */
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Plumbing
{
    public class ProgressTracker
    {
        private readonly ITaskLog taskLog;
        private readonly object sync = new object();
        private int currentValue;
        private int total;
        private string messageFormat;

        public ProgressTracker(ITaskLog taskLog)
        {
            this.taskLog = taskLog;
        }

        public void Begin(string messageFormat, int totalExpected)
        {
            this.messageFormat = messageFormat;
            this.currentValue = 0;
            this.total = totalExpected;
        }

        /// <summary>
        /// Starts from an already completed count, so after Resume with 4 done, the next Increment
        /// reports 5.
        /// </summary>
        public void Resume(string messageFormat, int totalExpected, int totalCompleted)
        {
            this.messageFormat = messageFormat;
            this.currentValue = totalCompleted;
            this.total = totalExpected;
        }

        public void Increment()
        {
            lock (sync)
            {
                currentValue++;
                // The cast truncates, so 2 of 3 reports 66, not 67.
                var newPercentage = (int) (((double) currentValue/total)*100);
                taskLog.UpdateProgressFormat(newPercentage, messageFormat, currentValue, total);
            }
        }

        public void Complete()
        {
            lock (sync)
            {
                // Reports 100 percent even if the count never reached the total.
                taskLog.UpdateProgressFormat(100, messageFormat, currentValue, total);
            }
        }
    }
}
