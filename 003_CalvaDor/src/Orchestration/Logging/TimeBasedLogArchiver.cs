/*
 * Decides whether a log file is due for archiving from its age, handing the archive itself to an
 * inner archiver. The inner archiver also makes the decision when the interval is under a minute.
 * Each path's creation time is read once and cached; a file that does not exist yet counts as
 * created now. Archive drops the cached time so that the next check reads the new file's creation
 * time.
 */
using System;
using System.Collections.Generic;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Orchestration.Logging
{
    public class TimeBasedLogArchiver : ILogArchiver
    {
        readonly ILogArchiver inner;
        readonly IOctopusFileSystem fileSystem;
        readonly RollingServerLogOptions rollingServerLogOptions;
        readonly IClock clock;
        /// <summary>
        /// An entry is added on the first check of a path and removed only by Archive.
        /// </summary>
        readonly IDictionary<string, DateTimeOffset> fileCreationTimeCache = new Dictionary<string, DateTimeOffset>();

        public TimeBasedLogArchiver(ILogArchiver inner, IClock clock, RollingServerLogOptions rollingServerLogOptions, IOctopusFileSystem fileSystem)
        {
            this.inner = inner;
            this.clock = clock;
            this.rollingServerLogOptions = rollingServerLogOptions;
            this.fileSystem = fileSystem;
        }

        public bool ShouldArchive(string filePath)
        {
            if (!fileCreationTimeCache.TryGetValue(filePath, out var fileCreationTime))
            {
                // A missing file gets the current time, so its age starts at zero and it is not
                // archived on this first check.
                fileCreationTime = fileSystem.FileExists(filePath) ? fileSystem.GetFileCreationTimeUtc(filePath) : clock.GetUtcTime();
                fileCreationTimeCache.Add(filePath, fileCreationTime);
            }

            var age = clock.GetUtcTime().Subtract(fileCreationTime);
            // The age is compared in the largest whole unit of the interval. For 90 minutes,
            // TotalDays is 0.0625, so the hours branch runs: an age of 1.6 hours is at least 1.5
            // and returns true.
            if (rollingServerLogOptions.ArchiveInterval.TotalDays >= 1)
            {
                return age.TotalDays >= rollingServerLogOptions.ArchiveInterval.TotalDays;
            }
            else if (rollingServerLogOptions.ArchiveInterval.TotalHours >= 1)
            {
                return age.TotalHours >= rollingServerLogOptions.ArchiveInterval.TotalHours;
            }
            else if (rollingServerLogOptions.ArchiveInterval.TotalMinutes >= 1) // Useful for testing
            {
                return age.TotalMinutes >= rollingServerLogOptions.ArchiveInterval.TotalMinutes;
            }
            else
            {
                // Intervals under one minute, including zero, leave the decision to the inner
                // archiver.
                return inner.ShouldArchive(filePath);
            }
        }

        public void Archive(string filePath)
        {
            inner.Archive(filePath);
            // The entry is removed only after the inner archive returns, so if it throws, the old
            // creation time stays cached.
            fileCreationTimeCache.Remove(filePath);
        }
    }
}
