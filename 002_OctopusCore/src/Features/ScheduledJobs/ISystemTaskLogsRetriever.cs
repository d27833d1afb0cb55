/*
 * Reads the activity log trees of system tasks by task name. GetTaskLogs lets the caller leave out
 * verbose output and cap the entries per node, while GetAllTaskLogs takes no such limits.
 */
#nullable enable
using System.Collections.Generic;
using Octopus.Core.Model.Logging;

namespace Octopus.Core.Features.ScheduledJobs;

public interface ISystemTaskLogsRetriever
{
    IReadOnlyList<ActivityLogTreeNode> GetTaskLogs(string taskName, bool includeVerboseOutput, int maxEntriesPerNode);
    IReadOnlyList<ActivityLogTreeNode> GetAllTaskLogs(string taskName);
}
