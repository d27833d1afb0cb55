/*
 * Archives a root task's log file once it is due, just before the next entry for that task is
 * appended. Only entries whose correlation id equals its root id (ignoring case) trigger the
 * check; child entries go straight to the base append. The archive runs while holding a lock that
 * first disposes any current writer for that root id and stops a new one from being created. The
 * condition is checked again inside that lock. Writers are evicted after 10 seconds of inactivity,
 * instead of the base class's one-minute defaults.
 */
using System;
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.Logging
{
    public class RollingServerLogStorage : ServerLogStorage, IRollingServerLogStorage
    {
        static readonly TimeSpan EvictionInterval = TimeSpan.FromSeconds(10);
        static readonly TimeSpan TimeSinceLogsHaveGoneStale = TimeSpan.FromSeconds(10);
        private readonly IServerLogService serverLogService;
        private readonly ILogArchiver logArchiver;
        private readonly IFileBasedWriterLock fileBasedWriterLock;

        public RollingServerLogStorage(IServerLogService serverLogService, Octopus.Time.IClock clock, ILogger logger,
            ILogArchiver logArchiver, IFileBasedWriterLock fileBasedWriterLock,
            IServerLogWriterCache serverLogWriterCache, NamedLocks namedLocks, IWriterBuilder writerBuilder) : base(clock, EvictionInterval, TimeSinceLogsHaveGoneStale, logger, serverLogWriterCache, namedLocks, writerBuilder)
        {
            this.serverLogService = serverLogService;
            this.logArchiver = logArchiver;
            this.fileBasedWriterLock = fileBasedWriterLock;
        }

        public override void Append(CorrelationId correlationId, ActivityLogEntry entry)
        {
            EnsureLogsAreRolled(correlationId);
            base.Append(correlationId, entry);
        }

        void EnsureLogsAreRolled(CorrelationId correlationId)
        {
            var rootCorrelationId = RootCorrelationId.CreateFromCorrelationId(correlationId);
            // Child entries skip the file-system check entirely, so the archive condition is
            // evaluated at most once per root-level entry.
            if (!correlationId.Value.Equals(rootCorrelationId.Value, StringComparison.OrdinalIgnoreCase))
                return;

            var filePath = serverLogService.GetFilePath(rootCorrelationId);
            // This first check runs without the lock, so the common case where no archive is due
            // never disposes a writer.
            if (logArchiver.ShouldArchive(filePath))
            {
                // Disposing the cached writer closes its file handle before archiving. The lock
                // keeps a concurrent append from building a new writer on the file while it is
                // being moved.
                using (fileBasedWriterLock.DisposeExistingWriterAndAcquireALockThatBlocksANewWriterFromBeingCreated(rootCorrelationId))
                {
                    // Yes this looks weird, but we don't want to ever
                    // archive a file currently being written to, so this
                    // avoids a race condition between logWriterCache and other
                    // server instances
                    if (logArchiver.ShouldArchive(filePath))
                    {
                        // After this the lock is released and base.Append finds no cached writer,
                        // so the cache builds a fresh one for the new file.
                        logArchiver.Archive(filePath);
                    }
                }
            }
        }
    }
}
