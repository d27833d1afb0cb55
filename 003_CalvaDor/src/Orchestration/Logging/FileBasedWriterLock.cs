using System.Collections.Concurrent;
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.Logging;

public class FileBasedWriterLock : IFileBasedWriterLock
{
    readonly NamedLocks namedLocks;
    readonly IServerLogWriterCache serverLogWriterCache;
    readonly ILogger logger;

    public FileBasedWriterLock(NamedLocks namedLocks, IServerLogWriterCache serverLogWriterCache, ILogger logger)
    {
        this.namedLocks = namedLocks;
        this.serverLogWriterCache = serverLogWriterCache;
        this.logger = logger;
    }

    /// <summary>
    /// The returned lock must be disposed by the caller; until then no new writer for this task can
    /// be created.
    /// </summary>
    public IDisposable DisposeExistingWriterAndAcquireALockThatBlocksANewWriterFromBeingCreated(RootCorrelationId rootCorrelationId)
    {
        var fileLock = this.namedLocks.LockFor(rootCorrelationId.Value);
        try
        {
            // Removing the writer from the cache before disposing it means no other caller can
            // pick it up mid-dispose.
            serverLogWriterCache.TryRemove(rootCorrelationId, out var serverLogWriter);
            //If the writer is null we don't need to wait give an un-started task could be blocked because we hold a lock, but it can't have done anything
            if (serverLogWriter != null)
            {
                SafeDisposeWriter(serverLogWriter);
            }

            return fileLock;
        }
        catch
        {
            // The lock is released if disposal setup throws, so a failure never leaves the task
            // locked.
            fileLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Takes the lock only long enough to flush and drop the current writer, then releases it
    /// immediately.
    /// </summary>
    public void DisposeExistingWriter(CorrelationId correlationId)
    {
        var rootCorrelationId = RootCorrelationId.CreateFromCorrelationId(correlationId);
        using var _ = DisposeExistingWriterAndAcquireALockThatBlocksANewWriterFromBeingCreated(rootCorrelationId);
    }

    void SafeDisposeWriter(IServerLogWriter writer)
    {
        try
        {
            writer.Dispose();
        }
        catch (Exception ex)
        {
            //If we fail to dispose of the writer or the lock we should log as a warning since we don't want an exception that will fail the task, but should alert us to some file or network problem.
            logger.Warning(ex, "The log file writer for {RootCorrelationId} failed to dispose. Not all log entries may have been written to to the file. This usually indicates a network or disk problem on the network.", writer.RootCorrelationId);
        }
    }
}
