/*
 * Deletes scheduled-task log files whose names match a node-named pattern and that are older than
 * 30 days, one batch per run. Execute lists the task log directory, filters and sorts it, then
 * deletes one batch. Progress is kept in the passed state object: a fixed total, a count of files
 * attempted, and the last file that could not be deleted. The result either ends the migration or
 * asks for another run five minutes later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Model.DataMigrations;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.DataMigrations
{
    public class CleanUpNodeNamedScheduledTaskLogsMigration : ILongRunningDataMigration<CleanUpNodeNamedScheduledTaskLogsMigrationState>
    {
        const int RetentionPeriodDays = 30;

        readonly IOctopusFileSystem fileSystem;
        readonly IOctopusPaths octopusPaths;
        readonly IClock clock;
        readonly ILogger logger;

        // ReSharper disable once ConvertToPrimaryConstructor
        public CleanUpNodeNamedScheduledTaskLogsMigration(IOctopusFileSystem fileSystem, IOctopusPaths octopusPaths, IClock clock, ILogger logger)
        {
            this.fileSystem = fileSystem;
            this.octopusPaths = octopusPaths;
            this.clock = clock;
            this.logger = logger;
        }

        public async Task<DataMigrationResult> Execute(CleanUpNodeNamedScheduledTaskLogsMigrationState migrationState, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // Sorting gives a stable order, so a recorded failed file name can be found again on a
            // later run.
            var taskLogs = GetTaskLogsToBeDeleted().OrderBy(x => x).ToList();
            // Set only once, so later runs with fewer files left keep the first total; e.g. 250
            // files found on the first run stays 250.
            if (taskLogs.Any() && migrationState.TotalFilesToProcess == 0)
                migrationState.TotalFilesToProcess = taskLogs.Count;

            // Starts just after the last file that failed every attempt, since that file still
            // exists; if the name is not in the list, IndexOf gives -1 and the skip is 0.
            var filesToDelete = taskLogs
                .Skip(string.IsNullOrEmpty(migrationState.LatestFailedFileName) ? 0 : taskLogs.IndexOf(migrationState.LatestFailedFileName) + 1)
                .Take(migrationState.BatchSize)
                .ToList();

            DeleteBatchOfFiles(filesToDelete, migrationState);

            // Failed files also count as processed, so 250 files with a batch size of 100 finish
            // on the third run; with no files and a total of 0 it finishes at once.
            return migrationState.FilesProcessed >= migrationState.TotalFilesToProcess
                ? DataMigrationResult.MigrationCompleted()
                : DataMigrationResult.RunAgainAfter(clock.GetLocalTime().AddMinutes(5));
        }

        IEnumerable<string> GetTaskLogsToBeDeleted()
        {
            var taskLogs = fileSystem.EnumerateFiles(octopusPaths.TaskLogDirectory).ToList();
            var taskLogsWithinRetentionPolicy = FilesWithinRetentionPeriod(taskLogs);
            var taskLogsToBeDeleted = taskLogs.Except(taskLogsWithinRetentionPolicy).Where(IsNodeNamedScheduledTaskLogFile).ToList();

            return taskLogsToBeDeleted;
        }

        /// <summary>
        /// Case-insensitive match on the file name alone: "scheduledtasks_", word characters with
        /// at least one more underscore, an optional numeric segment, then ".txt".
        /// </summary>
        internal static bool IsNodeNamedScheduledTaskLogFile(string taskLogFilePath)
        {
            return Regex.IsMatch(Path.GetFileName(taskLogFilePath), @"^scheduledtasks_\w+(?:_\w+)\.(?:\d+\.)?txt$", RegexOptions.IgnoreCase);
        }

        IEnumerable<string> FilesWithinRetentionPeriod(IEnumerable<string> files)
        {
            // A file is kept when it was last written later than the current local time minus 30
            // days.
            return files.Where(x => File.GetLastWriteTime(x) > clock.GetLocalTime().AddDays(-RetentionPeriodDays));
        }

        void DeleteBatchOfFiles(IEnumerable<string> filesToDelete, CleanUpNodeNamedScheduledTaskLogsMigrationState migrationState)
        {
            foreach (var file in filesToDelete)
            {
                DeleteFile(file, migrationState);
                migrationState.FilesProcessed++;
            }
        }

        void DeleteFile(string fileToDelete, CleanUpNodeNamedScheduledTaskLogsMigrationState migrationState)
        {
            var attempts = 0;
            // Tries up to FileAttemptLimit times and stops at the first success.
            while (attempts < migrationState.FileAttemptLimit)
            {
                try
                {
                    File.Delete(fileToDelete);
                    logger.Information("Deleted file {ScheduledTaskLogFilePath} during '{DataMigrationType}' data migration", fileToDelete, nameof(CleanUpNodeNamedScheduledTaskLogsMigration));
                    break;
                }
                catch (Exception ex)
                {
                    attempts++;
                    logger.Error(ex, "Failed to delete scheduled task log file '{ScheduledTaskLogFilePath}' during '{DataMigrationType}' data migration on attempt {AttemptNumber} of {FileAttemptLimit}", fileToDelete, nameof(CleanUpNodeNamedScheduledTaskLogsMigration), attempts, migrationState.FileAttemptLimit);

                    // Only the final failed attempt records the file, so the next Execute skips
                    // past it.
                    if (attempts == migrationState.FileAttemptLimit)
                        migrationState.LatestFailedFileName = fileToDelete;
                }
            }
        }
    }
}
