/*
 * Looks up a task's activity log trees from the file-based server log, reading the single file at
 * the task's path.
 */
using Octopus.Core;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Logging;

public class FileBasedServerLogLookup : IServerLogLookup
{
    readonly IFileBasedServerLog fileBasedServerLog;
    readonly IOctopusFileSystem fileSystem;

    public FileBasedServerLogLookup(IFileBasedServerLog fileBasedServerLog, IOctopusFileSystem fileSystem)
    {
        this.fileBasedServerLog = fileBasedServerLog;
        this.fileSystem = fileSystem;
    }

    public IReadOnlyList<ActivityLogTreeNode> GetLogs(CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options)
    {
        var filePath = fileBasedServerLog.GetFilePath(correlationId);

        if (!fileSystem.FileExists(filePath))
        {
            // A missing file yields a single empty root node for the correlation id rather than an
            // error.
            return new[] { new ActivityLogTreeNode(correlationId, options) };
        }

        var tree = fileBasedServerLog.ReadLogsFromFileSystem(new[] { filePath }, correlationId, taskState, options);

        return tree;
    }
}
