/*
 * Rotates a log file into numbered archives. Archive first shifts every existing archive up one
 * slot, deleting the one in the highest kept slot, then moves the live file into slot 0 and
 * recreates an empty file at the original path whose creation time comes from the injected clock.
 * Every move goes through the retry policy in SafelyMoveFile. The slot count comes from
 * RollingServerLogOptions.ArchivesToKeep.
 */
using System.IO;
using Octopus.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Time;
using Polly;
using Serilog;

namespace CalvaDor.Orchestration.Logging;

public class LogArchiver : ILogArchiver
{
    readonly RollingServerLogOptions rollingServerLogOptions;
    readonly IOctopusFileSystem fileSystem;
    readonly IClock clock;
    readonly ILogger logger;

    public LogArchiver(IOctopusFileSystem fileSystem, IClock clock, RollingServerLogOptions rollingServerLogOptions, ILogger logger)
    {
        this.fileSystem = fileSystem;
        this.clock = clock;
        this.rollingServerLogOptions = rollingServerLogOptions;
        this.logger = logger;
    }

    public bool ShouldArchive(string filePath)
    {
        return false;
    }

    public void Archive(string filePath)
    {
        RollExistingArchives(filePath);

        if (!fileSystem.FileExists(filePath))
            return;
        // Rolling has already emptied slot 0, so the live file can take it without clashing with
        // an older archive.
        SafelyMoveFile(filePath, GetArchivePath(filePath, 0));
        CreateFileAndSetCreationTime(filePath);
    }

    void RollExistingArchives(string filePath)
    {
        // Slots run from 0 to ArchivesToKeep - 1. With 30 this is 29: server.29.log is deleted,
        // then 28 moves to 29, down to 0 moving to 1. Walking from high to low means each move
        // targets a slot that was just emptied. With ArchivesToKeep of 0 the value is -1 and the
        // loop does not run.
        var latestArchiveNumber = rollingServerLogOptions.ArchivesToKeep - 1;
        for (var archiveNumber = latestArchiveNumber; archiveNumber >= 0; archiveNumber--)
        {
            var currentLocationPath = GetArchivePath(filePath, archiveNumber);
            if (!fileSystem.FileExists(currentLocationPath))
                continue;
            if (archiveNumber == latestArchiveNumber)
            {
                //if this is the highest archive number we delete as we want to keep just the available number of logs
                fileSystem.DeleteFile(currentLocationPath, null);
            }
            else
            {
                var newLocationPath = GetArchivePath(filePath, archiveNumber + 1);
                SafelyMoveFile(currentLocationPath, newLocationPath);
            }
        }
    }

    void CreateFileAndSetCreationTime(string filePath)
    {
        // Disposing the stream straight away closes the handle before the creation time is set.
        using (File.Create(filePath)) { }
        var now = clock.GetUtcTime().UtcDateTime;
        File.SetCreationTimeUtc(filePath, now);
    }

    /// <summary>
    /// Inserts the slot number before the existing extension: "logs/server.txt" with 3 gives
    /// "logs/server.3.txt". A path with no extension, such as "server", gives "server.3".
    /// </summary>
    static string GetArchivePath(string filePath, int archiveNumber)
    {
        var extension = Path.GetExtension(filePath);
        var archivePath = Path.ChangeExtension(filePath, $"{archiveNumber}{extension}");
        return archivePath;
    }

    void SafelyMoveFile(string currentLocation, string newLocation)
    {
        // The description names both paths so that a retried or failed move can be identified in
        // the log.
        var policy = ServerLogStorageRetryPolicy.Create(logger, $"Move file {currentLocation} to {newLocation}");
        policy.Execute(() => { fileSystem.MoveFile(currentLocation, newLocation); });
    }
}
