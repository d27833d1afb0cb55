/*
 * Deletes a task's log file and its per-task log directory while holding the writer lock for the
 * root correlation id. That lock removes and disposes any cached writer first.
 */
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Util;
using IServerLogDeleter = Octopus.Core.Model.Logging.IServerLogDeleter;

namespace CalvaDor.Orchestration.Logging;

public class FileBasedServerLogDeleter : IServerLogDeleter
{
    readonly IFileBasedServerLog fileBasedServerLog;
    readonly IFileBasedWriterLock fileBasedWriterLock;
    readonly IOctopusFileSystem fileSystem;

    public FileBasedServerLogDeleter(IFileBasedServerLog fileBasedServerLog, IFileBasedWriterLock fileBasedWriterLock, IOctopusFileSystem fileSystem)
    {
        this.fileBasedServerLog = fileBasedServerLog;
        this.fileBasedWriterLock = fileBasedWriterLock;
        this.fileSystem = fileSystem;
    }

    public void DeleteLog(CorrelationId correlationId, DeletionOptions? deletionOptions = null)
    {
        var logPath = fileBasedServerLog.GetFilePath(correlationId);
        var taskLogDirectory = fileBasedServerLog.GetServerLogDirectoryForServerTask(correlationId);

        // Holding the lock during both deletes keeps a new writer from recreating the file halfway
        // through. A null deletionOptions defaults to three attempts with failures ignored, for
        // both the file and the directory.
        using (fileBasedWriterLock.DisposeExistingWriterAndAcquireALockThatBlocksANewWriterFromBeingCreated(RootCorrelationId.CreateFromCorrelationId(correlationId)))
        {
            fileSystem.DeleteFile(logPath, deletionOptions ?? DeletionOptions.TryThreeTimesIgnoreFailure);
            fileSystem.DeleteDirectory(taskLogDirectory, deletionOptions ?? DeletionOptions.TryThreeTimesIgnoreFailure);
        }
    }
}
