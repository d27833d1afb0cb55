/*
 * A periodic background job, run every six hours, that deletes data stream files created more than
 * 48 hours earlier. Only the node that acquires the cluster-wide mutex does the cleanup; any other
 * node logs and exits. It cleans the data streams directory, and also the second directory under
 * the cluster share when that is configured and set. A file that fails is counted and logged
 * without stopping the sweep, while cancellation stops it between files.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Diagnostics;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Threading;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Communications.Tentacle;

public class FileSystemDataStreamRetentionTask : IPeriodicBackgroundService
{
    /// <summary>
    /// Age at which a file is removed, measured from its creation time.
    /// </summary>
    static readonly TimeSpan FileRetentionPeriod = TimeSpan.FromHours(48);
    readonly IOctopusPaths octopusPaths;
    readonly INonThrottledClusterWideMutex clusterWideMutex;
    readonly IClock clock;
    readonly ILogger logger;

    public FileSystemDataStreamRetentionTask(
        IOctopusPaths octopusPaths,
        INonThrottledClusterWideMutex clusterWideMutex,
        IClock clock,
        ILogger logger)
    {
        this.octopusPaths = octopusPaths;
        this.clusterWideMutex = clusterWideMutex;
        this.clock = clock;
        this.logger = logger;
    }

    /// <summary>
    /// Runs 6 hours apart, so when runs succeed a file is deleted between 48 and about 54 hours
    /// after it was created.
    /// </summary>
    public TimeSpan NextPollInterval => TimeSpan.FromHours(6);

    public async Task DoWork(CancellationToken cancellationToken)
    {
        // A null lock means it was not acquired. The using disposes a held lock when DoWork ends.
        using var stateLock = await clusterWideMutex.TryAcquire(nameof(FileSystemDataStreamRetentionTask), cancellationToken);

        if (stateLock == null)
        {
            logger.Verbose("Data stream cleanup is being performed by another node. Exiting.");
            return;
        }

        // The cutoff comes from the injected clock. For example, a run at 18:00 UTC removes files
        // created before 18:00 UTC two days earlier.
        var cutoffTime = clock.GetUtcTime().DateTime - FileRetentionPeriod;

        CleanupDirectory(octopusPaths.DataStreamsDirectory, cutoffTime, cancellationToken);

        // The second directory is swept only when both conditions hold, with the same cutoff.
        if (octopusPaths.IsExecutionsClusterSharedConfigured &&
            octopusPaths.DataStreamsDirectoryUnderClusterSharedForBackwardsCompatibility != null)
        {
            CleanupDirectory(octopusPaths.DataStreamsDirectoryUnderClusterSharedForBackwardsCompatibility, cutoffTime, cancellationToken);
        }
    }

    void CleanupDirectory(string directory, DateTime cutoffTime, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(directory))
        {
            logger.Verbose("Data streams directory does not exist at '{DataStreamsDirectory}'. Nothing to clean up.", directory);
            return;
        }

        logger.Information(
            "Starting data stream cleanup in directory '{DataStreamsDirectory}'. Removing files older than {RetentionHours} hours.",
            directory, FileRetentionPeriod.TotalHours);

        // Only top-level files are listed; subdirectories and their contents are not touched.
        var files = Directory.GetFiles(directory);

        var deletedCount = 0;
        var errorCount = 0;

        foreach (var file in files)
        {
            // Cancellation throws here, between files, so the summary log below is skipped.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var fileInfo = new FileInfo(file);

                // The comparison is strict: a file created exactly at the cutoff is kept until the
                // next run.
                if (fileInfo.CreationTimeUtc < cutoffTime)
                {
                    logger.Verbose("Deleting expired data stream file: {FilePath} (Created: {CreatedTime}, Cutoff: {CutoffTime})",
                        file, fileInfo.CreationTimeUtc, cutoffTime);

                    File.Delete(file);
                    deletedCount++;
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be inspected or deleted is counted and skipped, so one bad
                // file does not stop the rest.
                errorCount++;
                logger.Warning(ex, "Failed to delete data stream file: {FilePath}", file);
            }
        }

        // A summary at Information level appears only when something was deleted or failed;
        // otherwise it goes to Verbose.
        if (deletedCount > 0 || errorCount > 0)
        {
            logger.Information(
                "Data stream cleanup completed. Deleted {DeletedCount} files, {ErrorCount} errors encountered.",
                deletedCount, errorCount);
        }
        else
        {
            logger.Verbose("Data stream cleanup completed. No files needed deletion.");
        }
    }
}
