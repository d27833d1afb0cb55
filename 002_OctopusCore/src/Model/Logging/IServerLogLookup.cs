/*
 * Returns read-only activity log tree nodes for a correlation id, given the task's state and
 * options.
 */
using System.Collections.Generic;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model.Logging
{
    public interface IServerLogLookup
    {
        IReadOnlyList<ActivityLogTreeNode> GetLogs(CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options);
    }
}
