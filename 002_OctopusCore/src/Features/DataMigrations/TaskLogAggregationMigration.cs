using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Model.DataMigrations;
using Octopus.Core.Model.Logging;
using Octopus.Core.Orchestration.Logging;
using Octopus.Core.Orchestration.Logging.Processing;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.DataMigrations;

/// <summary>
/// Steps to migrate:
/// 1. Query for all ServerTask*.txt log files in the Task Log directory
/// 2. For each correlation id query for all major indicies ("^(?<CorrelationId>ServerTasks-.*_.*)_.*.txt" regex to find indicies)
/// 3. If there is 1 log file, rename the file name to {correlationId}.txt
/// 4. If there are multiple log files for a correlation id, re-append in ascending order ServerTasks-123_{majorIndex}_{appendIndex}.txt -> ServerTasks-123.txt and remove the now missing partial log files
/// </summary>
public class TaskLogAggregationMigration : ILongRunningDataMigration<TaskLogAggregationMigrationState>
{
    readonly IOctopusFileSystem fileSystem;
    readonly IOctopusPaths octopusPaths;
    readonly ILogEncoder logEncoder;
    readonly ITaskLogDecoder serverTaskLogDecoder;
    readonly IClock clock;
    readonly ILogger logger;

    public TaskLogAggregationMigration(IOctopusFileSystem fileSystem, IOctopusPaths octopusPaths, ILogEncoder logEncoder, ITaskLogDecoder serverTaskLogDecoder, IClock clock, ILogger logger)
    {
        this.fileSystem = fileSystem;
        this.octopusPaths = octopusPaths;
        this.logEncoder = logEncoder;
        this.serverTaskLogDecoder = serverTaskLogDecoder;
        this.clock = clock;
        this.logger = logger;
    }

    public async Task<DataMigrationResult> Execute(TaskLogAggregationMigrationState state, CancellationToken cancellationToken)
    {
        // Keeps the method async although all work below is synchronous.
        await Task.CompletedTask;

        var serverTaskFileNames = fileSystem.EnumerateFiles(octopusPaths.TaskLogDirectory).ToList();

        var taskCorrelationIdsNeedingAggregation = GetTaskCorrelationIdsNeedingAggregation(serverTaskFileNames);

        // Nothing left to merge means an earlier run finished, so repeated runs end here.
        if (!taskCorrelationIdsNeedingAggregation.Any()) return DataMigrationResult.MigrationCompleted();

        var success = AggregateTaskLogsForCorrelationIds(taskCorrelationIdsNeedingAggregation, serverTaskFileNames);
        if (success) return DataMigrationResult.MigrationCompleted();
        
        // Counted only on partial failure; after the fifth failed run the migration gives up and
        // reports completion so it never retries forever.
        state.Attempts++;
        if (state.Attempts >= 5)
        {
            logger.Error("Failed to migrate all task log files. Failure limit of {Attempts} reached for background task {BackgroundTask}", state.Attempts, nameof(TaskLogAggregationMigration));
            return DataMigrationResult.MigrationCompleted();
        }

        // Run the migration again in 1 minute
        return DataMigrationResult.RunAgainAfter(clock.GetLocalTime().AddMinutes(1));
    }

    /// <summary>
    /// Try Aggregate the task logs for the given correlationIds and re-write to single task log file.
    /// Delete the now redundant partial task logs once they have been aggregated.
    /// </summary>
    /// <param name="correlationIds">Correlations Ids for the server tasks that need aggregation.</param>
    /// <param name="serverTaskFileNames">Full set of server server task file names to fetch task logs from.</param>
    bool AggregateTaskLogsForCorrelationIds(IEnumerable<CorrelationId> correlationIds, List<string> serverTaskFileNames)
    {
        // One failing task must not stop the others; the retry in Execute reprocesses only what
        // still needs merging.
        var success = true;
        
        // Dont fail all if DecodeLogEntriesFromFiles blow up. As the caller handled partial failure.
        foreach (var correlationId in correlationIds)
        {
            try
            {
                AggregateForCorrelationId(serverTaskFileNames, correlationId);
            }
            catch (Exception ex)
            {
                success = false;
                logger.Error(ex, "Failed to migrate log file for {CorrelationId} the background task {BackgroundTask}", correlationId, nameof(TaskLogAggregationMigration));
            }
        }

        return success;
    }

    void AggregateForCorrelationId(List<string> serverTaskFileNames, CorrelationId correlationId)
    {
        // The trailing underscore keeps "ServerTasks-1" from matching "ServerTasks-12_..." files.
        var partialLogFilesForOccurrence = serverTaskFileNames.Where(x => Path.GetFileName(x).StartsWith($"{correlationId.Value}_", StringComparison.OrdinalIgnoreCase)).ToList();
        var destinationFile = fileSystem.GetFullPath(Path.Combine(octopusPaths.TaskLogDirectory, $"{correlationId}.txt"));

        // A single partial file has nothing to merge; moving it into place also removes it from
        // the next scan.
        if (partialLogFilesForOccurrence.Count == 1)
        {
            // There are no partial logs so just move the log file
            fileSystem.MoveFile(partialLogFilesForOccurrence[0], destinationFile);
        }
        else
        {
            // Kind of Map Reduce going on here. Map all the event logs to CorrelationId / ActivityLogEntry Pair and write them in ascending order to new file
            var partialLogs = serverTaskLogDecoder.DecodeLogEntriesFromFiles(partialLogFilesForOccurrence);

            // Writing to a temp name first means the final file appears only once fully written,
            // so a crash leaves no half-merged file that would mark the task as already
            // aggregated.
            var tempDestinationFile = fileSystem.GetFullPath(Path.Combine(octopusPaths.TaskLogDirectory, $"tmp_{correlationId}"));

            using (var appendToLogFile = new AppendToLogFile(logEncoder, fileSystem, tempDestinationFile))
            {
                appendToLogFile.Initialize();
                foreach (var (correlationId1, entry) in partialLogs)
                {
                    appendToLogFile.Process(correlationId1, entry);
                }
                appendToLogFile.Flush();
            }

            // Partials are deleted only after the move, so a failure before here leaves every
            // source intact for the next attempt.
            fileSystem.MoveFile(tempDestinationFile, destinationFile);

            // Best effort to delete any partial log files that are now not needed.
            foreach (var taskLogFileName in partialLogFilesForOccurrence)
            {
                // A failed delete is logged, not thrown, because the merged file already exists
                // and that task will be filtered out next run.
                try
                {
                    fileSystem.DeleteFile(taskLogFileName);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to delete partial task log file {TaskLogFileName} via the background task {BackgroundTask}", taskLogFileName, nameof(TaskLogAggregationMigration));
                }
            }
        }
    }

    /// <summary>
    /// Find all the task logs for a correlation id that need to be aggregated. Filter out log files that are already aggregated.
    /// </summary>
    /// <param name="taskLogFileNames">All task logs to find task correlation ids that need aggregated.</param>
    /// <returns>Task Correlation Ids that need to be aggregated.</returns>
    internal static List<CorrelationId> GetTaskCorrelationIdsNeedingAggregation(IReadOnlyList<string> taskLogFileNames)
    {
        // A name counts as already merged only if it matches the correlation-id pattern and not
        // the partial pattern; e.g. "ServerTasks-1_a.txt" is merged, "ServerTasks-1_a_0.txt" is
        // partial.
        var alreadyAggregatedTaskCorrelationIds = taskLogFileNames.Select(x => Path.GetFileName(x))
            .Where(x => !Regex.IsMatch(x, "^(?<CorrelationId>ServerTasks-.*_.*)_.*.txt", RegexOptions.IgnoreCase))
            .Select(x => Regex.Match(x, "^(?<CorrelationId>ServerTasks-.*_.*).txt", RegexOptions.IgnoreCase))
            .Where(x => x.Success)
            .Select(x => x.Groups["CorrelationId"].Value.ToCorrelationId()).ToHashSet();

        // Partials share one entry per correlation id via GroupBy, so each task is merged once
        // regardless of file count.
        return taskLogFileNames
            .Select(x => Path.GetFileName(x))
            .Select(x => Regex.Match(x, "^(?<CorrelationId>ServerTasks-.*_.*)_.*.txt", RegexOptions.IgnoreCase))
            .Where(x => x.Success)
            .GroupBy(x => x.Groups["CorrelationId"].Value)
            .Select(x => x.Key.ToCorrelationId())
            .Where(x => !alreadyAggregatedTaskCorrelationIds.Contains(x))
            .ToList();
    }
}
