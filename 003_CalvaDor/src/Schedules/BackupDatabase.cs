/*
 * Runs scheduled database backups. The scheduler polls GetTimeUntilNextTrigger: 20 seconds for the
 * first run, then 5 minutes after that. Trigger loads the singleton BackupConfiguration, and when
 * automatic backups are on and one is overdue, it queues a backup ServerTask and advances the
 * schedule.
 */
using System;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Backup;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Model;
using Octopus.Shared.Time;
using Raven.Client;

namespace CalvaDor.Schedules
{
    public class BackupDatabase : IRunOnASchedule
    {
        public const int TasksToKeep = 30;

        readonly IDocumentStore store;
        readonly IScheduledTaskCleaner cleaner;
        readonly IClock clock;
        readonly ILog log;
        /// <summary>
        /// This per-instance flag makes only the first delay short.
        /// </summary>
        bool firstRun = true;

        public BackupDatabase(IDocumentStore store, IScheduledTaskCleaner cleaner, IClock clock, ILog log)
        {
            this.store = store;
            this.cleaner = cleaner;
            this.clock = clock;
            this.log = log;
        }

        public TimeSpan GetTimeUntilNextTrigger()
        {
            if (firstRun)
            {
                firstRun = false;
                return TimeSpan.FromSeconds(20);
            }
            return TimeSpan.FromMinutes(5);
        }

        public void Trigger()
        {
            using (var session = store.SafeOpenSession())
            {
                // This expects the singleton to exist, as BackupConfigurationInitializer creates
                // it when missing.
                var backupConfiguration = session.Load<BackupConfiguration>(BackupConfiguration.SingletonId);
                if (!backupConfiguration.BackupAutomatically)
                {
                    log.Verbose("Automatic backups are disabled, nothing to do");
                    return;
                }

                var now = clock.GetUtcTime();
                if (backupConfiguration.IsOverdue(now))
                {
                    ExecuteOverdueTask(session);
                    // The schedule is advanced and saved even when ExecuteOverdueTask skipped
                    // queuing because cleanup failed.
                    backupConfiguration.Next(now);
                    session.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Prunes old backup tasks down to TasksToKeep and queues a new backup task only if that
        /// cleanup succeeds. The task is saved by the caller's SaveChanges.
        /// </summary>
        void ExecuteOverdueTask(IDocumentSession session)
        {
            var result = cleaner.PerformCleanup(BuiltInTasks.Backup.Name, TasksToKeep);
            if (result != CleanupResult.Success)
                return;
            var serverTask = new ServerTask(BuiltInTasks.Backup.Name, "Scheduled database backup", DateTimeOffset.UtcNow);
            session.Store(serverTask);
        }
    }
}
