/*
 * Splits a stream of log entries into one or more root trees, all keyed by the given correlation
 * id. A root-level entry with category Abandoned ends the current tree at the first root-level
 * entry that comes after it, which starts a fresh tree. Only the last tree gets the task-state
 * status override and the start-time adjustment of its children.
 */
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.Logging;

public static class ActivityLogEntriesToTreeNodesMapper
{
    public static List<ActivityLogTreeNode> MapActivityLogEntriesToTreeNodes(IEnumerable<(CorrelationId Id, ActivityLogEntry Entry)> entries, CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options)
    {
        var rootNode = new List<ActivityLogTreeNode>();

        var isNextEntryAtCurrentLevel = false;
        var nextEntryAtCurrentLevelFound = false;

        var tree = new ActivityLogTreeNode(correlationId, options);

        foreach (var (entryCorrelationId, entry) in entries)
        {
            if (isNextEntryAtCurrentLevel)
                nextEntryAtCurrentLevelFound = true;

            if (entryCorrelationId == correlationId && entry.Category == ActivityLogEntryCategory.Abandoned)
                isNextEntryAtCurrentLevel = true;

            // For example, R, R-Abandoned, C, R gives two trees: the first holds R, R-Abandoned
            // and the child entry C, and the second holds the final R.
            if (nextEntryAtCurrentLevelFound && entryCorrelationId == correlationId)
            {
                tree.Flush();
                rootNode.Add(tree);
                tree = new ActivityLogTreeNode(correlationId, options);
                isNextEntryAtCurrentLevel = false;
                nextEntryAtCurrentLevelFound = false;
            }

            tree.Append(entryCorrelationId, entry);
        }

        tree.Flush();
        tree.OverrideStatusForFailedTasks(taskState);

        foreach (var node in tree.Children)
        {
            node.AdjustStartTime();
        }

        rootNode.Add(tree);

        return rootNode;
    }
}
