/*
 * Imports task log lines from a backup into the logs directory named by the stored activity log
 * storage configuration, unless the import is set to roll back. Lines are read from the backup,
 * split into a file name and entry, converted to the current format, grouped by file name through
 * SegmentParallel, and each group is written by its own TaskLogFileWriter, which records outcomes
 * in context.Result. Progress is logged at most once per 20-second interval. A
 * ControlledFailureException is recorded as an error rather than rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Octopus.Core.Model.Logging;
using Octopus.Diagnostics;
using Octopus.Migrator.ImportProcess.TaskLogs;
using Octopus.Migrator.Pipeline;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ImportProcess
{
    internal class TaskLogImporter
    {
        readonly ILogWithContext log = Log.System();
        /// <summary>
        /// Interval between progress reports, in seconds, so the first report can come once 20,000
        /// ms have elapsed.
        /// </summary>
        const int SqlMaximumActivityIntervalSeconds = 20;

        public void Import(ImportContext context)
        {
            try
            {
                // On rollback nothing is written, so the log directory is left untouched.
                if (context.ImportCommitBehavior == ImportCommitBehavior.Rollback)
                    return;

                var configuration = context.Transaction.LoadRequired<ActivityLogStorageConfiguration>(ActivityLogStorageConfiguration.SingletonId);
                // GetFullPath resolves a relative LogsDirectory against the process's current
                // directory before any writer is created.
                var logsDirectory = System.IO.Path.GetFullPath(configuration.LogsDirectory);

                var elapsed = Stopwatch.StartNew();
                var cancellationTokenSource = new CancellationTokenSource();
                var fileSplitter = context.Backup.GetTaskLogFileSplitter(context);
                var formatConverter = context.Backup.GetTaskLogFormatConverter(context);

                // Shared deadline in milliseconds, read and advanced with Interlocked because
                // segment callbacks can run on several threads.
                var nextReportMilliseconds = SqlMaximumActivityIntervalSeconds * 1000L;
                Pipeline.Pipeline.Start(context.Backup.GetTaskLogLines(), 4, cancellationTokenSource.Token)
                    .Then(x => formatConverter.Process(fileSplitter.Split(x)), 1)
                    .SegmentParallel(x => x.FileName, 10, 200)
                    .Then(p =>
                    {
                        var lines = 0;
                        using (var writer = new TaskLogFileWriter(logsDirectory, new OctopusPhysicalFileSystem(), context.Result))
                        {
                            foreach (var line in p)
                            {
                                lines++;
                                writer.Write(line);
                            }
                        }
                        // Only the thread whose CompareExchange succeeds reports, so concurrent
                        // segments don't log the same interval twice. The compare uses the old
                        // deadline, so only one thread moves it forward.
                        var elapsedMilliseconds = elapsed.ElapsedMilliseconds;
                        var currentReportMilliseconds = Interlocked.Read(ref nextReportMilliseconds);
                        if (elapsedMilliseconds > currentReportMilliseconds)
                        {
                            // Example: at 23,000 ms elapsed with a deadline of 20,000, the
                            // deadline moves to 40,000. It advances by one interval per report, so
                            // after a long pause it can still be behind the elapsed time and
                            // trigger again on the next segment.
                            var nextAfterUpdate = currentReportMilliseconds + (SqlMaximumActivityIntervalSeconds*1000L);
                            if (Interlocked.CompareExchange(ref nextReportMilliseconds, nextAfterUpdate, currentReportMilliseconds) == currentReportMilliseconds)
                            {
                                context.Transaction.LoadRequired<ActivityLogStorageConfiguration>(ActivityLogStorageConfiguration.SingletonId);
                                var filesCount = context.Result.CountOf(ReplaceStatus.Created, "TaskLog file");
                                var linesCount = context.Result.CountOf(ReplaceStatus.Created, "TaskLog line");
                                log.InfoFormat("  Progress: {0} files {1} lines", filesCount, linesCount);
                            }
                        }
                        // Each segment returns its line count, and Sum adds the counts across
                        // segments.
                        return lines;
                    }, 1)
                    .Sum();
            }
            catch (ControlledFailureException e)
            {
                // A controlled failure ends the import but is only logged and counted as an Error
                // keyed by its message, so no exception reaches the caller.
                log.ErrorFormat("  Error importing task log: {0}", e.Message);
                context.Result.Increment(ReplaceStatus.Error, e.Message);
            }
            catch (Exception e)
            {
                // Any other exception is logged with its details and rethrown unchanged.
                log.ErrorFormat(e, "  An unexpected error occurred when importing task logs: {0}", e.Message);
                throw;
            }
        }
    }
}
