/*
 * Scheduled job that marks queued server tasks as expired, first after five seconds and then every
 * five minutes. It loads the queued tasks under lock, lets each one judge its own expiry against
 * the current UTC time, and saves only those where the check reports expiry.
 */
using System;
using System.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Schedules
{
    public class ExpireOldTasks : IRunOnASchedule
    {
        readonly IRelationalStore store;
        readonly ILog log;
        private bool firstRun = true;

        public ExpireOldTasks(IRelationalStore store, ILog log)
        {
            this.store = store;
            this.log = log;
        }

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.FromSeconds(5);
            }

            return TimeSpan.FromMinutes(5);
        }

        public void Trigger()
        {
            log.Verbose("Checking for expired tasks...");
            using (var tx = store.BeginTransaction())
            {
                var tasksToExpire = tx.Query<Core.Model.ServerTasks.ServerTask>()
                    .Hint("WITH (UPDLOCK)")
                    .Where("[State] in ('Queued')")
                    .ToList();

                foreach (var task in tasksToExpire)
                {
                    if (task.CheckForExpiry(DateTimeOffset.UtcNow))
                        tx.Update(task);
                }

                tx.Commit();
            }
        }
    }
}
