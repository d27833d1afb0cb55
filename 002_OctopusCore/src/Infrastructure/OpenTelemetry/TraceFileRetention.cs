using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;

namespace Octopus.Core.Infrastructure.OpenTelemetry
{
    public static partial class TraceFileRetention
    {
        /// <summary>
        /// Maximum size of a single trace file before the writer rolls to a new file (50MB).
        /// </summary>
        public const long MaxSingleFileSizeBytes = 50L * 1024 * 1024;

        const string InProgressExtension = ".tar.inprogress";
        const string CompletedExtension = ".tar";

        /// <summary>
        /// An "in-progress" trace file whose timestamp is older than this threshold is
        /// assumed to belong to a previous (crashed or SIGKILLed) instance and is considered
        /// orphaned: it is recovered back to a normal ".tar" and accounted for by cleanup.
        /// </summary>
        static readonly TimeSpan StaleInProgressThreshold = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Enforces two bounds on trace file retention:
        /// 1. <paramref name="retentionDays"/> - files older than this number of days are deleted. Set to 0 to disable.
        /// 2. <paramref name="maxStorageMegabytes"/> - once the combined size of all trace files exceeds
        ///    the target (maxStorage - headroom), the oldest ".tar" files are deleted until the size is back under
        ///    it, leaving headroom for new rollovers.
        /// Only completed ".tar" files are ever deleted; "in-progress" ".inprogress" files are never removed here (the
        /// concurrent writer may be using them), though stale ones are first recovered.
        /// Failures are logged, never thrown.
        /// </summary>
        public static void Enforce(
            string directory,
            long maxStorageMegabytes,
            int retentionDays,
            long headroomBytes,
            ILogger logger)
        {
            try
            {
                // Converts megabytes to bytes in long arithmetic, so for example 1024 MB becomes
                // 1,073,741,824 bytes without int overflow.
                var cap = maxStorageMegabytes * 1024 * 1024;

                // MaxValue stands for "no age cutoff"; isExpired also checks retentionDays, so
                // when retention is 0 or less nothing is ever deleted for age.
                var deleteBefore = DateTime.MaxValue;
                if (retentionDays > 0)
                {
                    deleteBefore = DateTime.UtcNow.AddDays(-retentionDays);
                }

                var dir = new DirectoryInfo(directory);
                if (!dir.Exists)
                {
                    return;
                }

                // Files are stale when their name-embedded timestamp is older than this, falling
                // back to last write time when the name does not parse.
                var staleIsBefore = DateTime.UtcNow - StaleInProgressThreshold;
                var inProgressAll = dir.EnumerateFiles($"traces-*{InProgressExtension}").ToList();
                var staleInProgress = inProgressAll
                    .Where(f => (ParseTimestampFromFileName(f.Name) ?? f.LastWriteTimeUtc) < staleIsBefore)
                    .ToList();
                // Fresh in-progress files are never deleted here, but their sizes still count
                // toward the total so that active writers use up budget.
                var inProgress = inProgressAll
                    .Where(f => (ParseTimestampFromFileName(f.Name) ?? f.LastWriteTimeUtc) >= staleIsBefore)
                    .ToList();

                // Recovery must run before the ".tar" enumeration so the renamed files are listed,
                // counted and become eligible for deletion in this same pass.
                RecoverStaleFiles(staleInProgress, logger);

                // Deletable "<writer-id>-<timestamp>.tar" files, oldest first by the name-embedded timestamp.
                var files = dir.EnumerateFiles($"traces-*{CompletedExtension}")
                    .OrderBy(f => ParseTimestampFromFileName(f.Name) ?? DateTime.MinValue)
                    .ToList();

                // Sizes come from FileInfo objects taken before recovery; a stale file renamed
                // since then may read as 0 here and so be left out of the total.
                var totalSize = files.Sum(SafeGetLength) + inProgress.Sum(SafeGetLength);
                logger.Debug(
                    "Current trace storage usage: {TotalSizeMB:F2}MB (including {InProgressCount} in-progress files)",
                    BytesToMegabytes(totalSize),
                    inProgress.Count);

                // Example: a 500 MB cap with 50 MB headroom gives a 450 MB target, so deletion
                // starts above 450 MB even though the warning below only fires above 500 MB.
                var target = cap - headroomBytes;
                // A target of zero or less would delete every completed file, so cleanup stops
                // early and nothing is removed, even files past retention.
                if (target <= 0)
                {
                    logger.Warning(
                        "Trace retention misconfigured: headroomBytes ({HeadroomBytes}) >= maxStorageBytes ({MaxStorageBytes})",
                        headroomBytes,
                        cap);
                    return;
                }

                if (totalSize > cap)
                {
                    logger.Warning(
                        "Trace files exceed storage limit: {TotalSizeMB:F2}MB used, target is {TargetSizeMB:F2}MB "
                        + "(limit {MaxStorageMB:F2}MB with {HeadroomMB:F2}MB headroom). Cleanup will remove oldest files.",
                        BytesToMegabytes(totalSize),
                        BytesToMegabytes(target),
                        BytesToMegabytes(cap),
                        BytesToMegabytes(headroomBytes));
                }

                var deleted = 0;
                // Files whose names do not parse sort as MinValue, so they come first and count as
                // expired whenever retention is enabled.
                foreach (var file in files)
                {
                    // Retention check: if this file's timestamp is older than the cutoff, it's expired and must be
                    // deleted regardless of storage usage.
                    // Storage check: if total storage exceeds the target, delete oldest files to free space.
                    var isExpired = retentionDays > 0 &&
                                    (ParseTimestampFromFileName(file.Name) ?? DateTime.MinValue) < deleteBefore;
                    var storageExceeded = totalSize > target;

                    // Stop once files are within retention and storage is within headroom; break (not continue) on
                    // first file when storage is already fine, since the list is oldest-first.
                    if (!isExpired && !storageExceeded)
                    {
                        // Because the list is sorted oldest first, later files are newer, so they
                        // cannot be expired either and stopping here is enough.
                        break;
                    }

                    long len;
                    try
                    {
                        // Length is read before Delete because after deletion it can no longer be
                        // read to lower totalSize.
                        len = file.Length;
                    }
                    catch (FileNotFoundException)
                    {
                        logger.Debug("Trace file {FilePath} was already deleted", file.FullName);
                        continue;
                    }

                    try
                    {
                        file.Delete();
                        totalSize -= len;
                        deleted++;
                        if (isExpired)
                        {
                            logger.Debug(
                                "Deleted expired trace file {FilePath} (older than {RetentionDays} days)",
                                file.FullName,
                                retentionDays);
                        }
                        else
                        {
                            logger.Debug(
                                "Deleted old trace file {FilePath} to stay within storage target ({TargetMB:F1}MB)",
                                file.FullName,
                                BytesToMegabytes(target));
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        // Another process removed the file first; its bytes are gone either way,
                        // so the running total still shrinks.
                        totalSize -= len;
                        logger.Debug("Trace file {FilePath} was already deleted", file.FullName);
                    }
                    catch (Exception deleteEx)
                    {
                        // A file that cannot be deleted keeps its size in totalSize, so the loop
                        // goes on to delete newer files to reach the target.
                        logger.Warning(deleteEx, "Failed to delete trace file {FilePath}", file.FullName);
                    }
                }

                if (deleted > 0)
                {
                    logger.Information(
                        "Cleaned up {DeletedCount} trace files, storage now {TotalSizeMB:F2}MB",
                        deleted,
                        BytesToMegabytes(totalSize));
                }
            }
            catch (Exception e)
            {
                logger.Warning(e, "Failed to cleanup old trace files");
            }
        }

        static double BytesToMegabytes(long bytes)
        {
            return bytes / 1024.0 / 1024.0;
        }

        /// <summary>
        /// Group 1 captures everything after the hex writer id; only the ".tar" and
        /// ".tar.inprogress" suffixes match.
        /// </summary>
        [GeneratedRegex(@"^traces-[0-9a-f]+-(.+)\.tar(?:\.inprogress)?$", RegexOptions.IgnoreCase)]
        private static partial Regex FileNamePattern();

        internal static DateTime? ParseTimestampFromFileName(string fileName)
        {
            var match = FileNamePattern().Match(fileName);
            if (!match.Success) return null;
            // The timestamp uses dashes instead of colons so it is valid in a file name, e.g.
            // "2024-01-02T03-04-05.678"; it is read as UTC.
            return DateTime.TryParseExact(
                    match.Groups[1].ValueSpan,
                    "yyyy-MM-ddTHH-mm-ss.fff",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var ts)
                ? ts
                : null;
        }

        /// <summary>
        /// <see cref="FileInfo.Length"/> can throw if a file is deleted by another process between
        /// enumeration and inspection; treat that as 0 rather than failing the whole cleanup.
        /// </summary>
        static long SafeGetLength(FileInfo f)
        {
            try
            {
                return f.Length;
            }
            catch (FileNotFoundException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Deletes all trace files (.tar, .tar.inprogress) in the directory during graceful shutdown.
        /// Does NOT throw exceptions - errors are logged but ignored.
        /// </summary>
        public static void DeleteAll(string directory, ILogger logger)
        {
            try
            {
                var dir = new DirectoryInfo(directory);
                if (!dir.Exists)
                {
                    return;
                }

                var deleted = 0;
                // The pattern only narrows the listing; the suffix check below keeps names such as
                // ".tar.bak" from being deleted.
                foreach (var file in dir.EnumerateFiles($"traces-*{CompletedExtension}*"))
                {
                    if (file.Name.EndsWith(CompletedExtension) || file.Name.EndsWith(InProgressExtension))
                    {
                        try
                        {
                            file.Delete();
                            deleted++;
                            logger.Debug("Deleted trace file {FilePath}", file.FullName);
                        }
                        catch (FileNotFoundException)
                        {
                            logger.Debug("Trace file {FilePath} was already deleted", file.FullName);
                        }
                        catch (Exception deleteEx)
                        {
                            logger.Warning(deleteEx, "Failed to delete trace file {FilePath}", file.FullName);
                        }
                    }
                }

                if (deleted > 0)
                {
                    logger.Information("Deleted {DeletedCount} trace files", deleted);
                }
            }
            catch (Exception e)
            {
                logger.Warning(e, "Failed to delete trace files");
            }
        }

        /// <summary>
        /// Renames orphaned in-progress files back to their completed name so they count toward the
        /// normal cleanup accounting. Best-effort: a file may be racing with its owning instance restarting,
        /// so any failure is logged and ignored rather than thrown.
        /// </summary>
        static void RecoverStaleFiles(System.Collections.Generic.List<FileInfo> staleFiles, ILogger logger)
        {
            foreach (var file in staleFiles)
            {
                try
                {
                    // Strips ".tar.inprogress" and appends ".tar", so "x.tar.inprogress" becomes
                    // "x.tar".
                    var completedName = file.FullName[..^InProgressExtension.Length] + CompletedExtension;
                    // File.Move throws if the target already exists; that failure is logged below
                    // and the in-progress file is kept.
                    File.Move(file.FullName, completedName);
                    logger.Information(
                        "Recovered orphaned in-progress trace file {OriginalPath} -> {CompletedPath} (last modified {LastWriteTime})",
                        file.FullName,
                        completedName,
                        file.LastWriteTimeUtc);
                }
                catch (FileNotFoundException)
                {
                    // Another process recovered or removed it; nothing to do.
                }
                catch (Exception recoverEx)
                {
                    logger.Warning(recoverEx, "Failed to recover stale in-progress trace file {FilePath}", file.FullName);
                }
            }
        }
    }
}
