/*
 * Finds a server task's log file paths and directory by correlation id and reports the log's size.
 * It also reads the given file paths into activity log tree nodes for a task state and options.
 */
using System.Collections.Generic;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model.Logging
{
    public interface IFileBasedServerLog
    {
        string GetFilePath(CorrelationId correlationId);
        
        string GetServerLogPathForThisServerNode(CorrelationId correlationId);
        
        string GetServerLogDirectoryForServerTask(CorrelationId correlationId);
        
        long GetLogSize(CorrelationId correlationId);
        
        List<ActivityLogTreeNode> ReadLogsFromFileSystem(IList<string> filePaths, CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options);
    }
}
