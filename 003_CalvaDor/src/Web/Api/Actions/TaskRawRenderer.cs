/*
 * Renders a task's activity logs as plain text. Each log tree is written after its own copy of a
 * task header that shows the id, related ids, state, times, duration, server version and node.
 * Consecutive logs are split by two line breaks, and an empty log list gives an empty string.
 */
using System.Collections.Generic;
using System.Text;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class TaskRawRenderer
    {
        public static string Render(ServerTask task, IList<ActivityLogTreeNode> activityLogs)
        {
            // With no related ids given, the header lists only the task's own id.
            return Render(task, activityLogs, new List<string>{task.Id});
        }
        
        public static string Render(ServerTask task, IList<ActivityLogTreeNode> activityLogs, IList<string> relatedIds)
        {
            var result = new StringBuilder();
            for (var i = 0; i < activityLogs.Count; i++)
            {
                // The separator goes only between logs, so the output neither starts nor ends with
                // it.
                if (i > 0)
                {
                    result.AppendLine()
                        .AppendLine();
                }
                RenderLog(result, task, activityLogs[i], relatedIds);
            }

            return result.ToString();
        }

        static void RenderLog(StringBuilder sb, ServerTask task, ActivityLogTreeNode log, IList<string> relatedIds)
        {
            // The header is written again for every log, so each section reads on its own.
            RenderTaskHeader(task, sb, relatedIds);
            sb.AppendLine();
            sb.Append(ActivityLogTextFormatter.Render(log));
        }

        static void RenderTaskHeader(ServerTask task, StringBuilder result, IList<string> relatedIds)
        {
            result.AppendLine("Task ID:        " + task.Id);
            result.AppendLine("Related IDs:    " + string.Join(", ", relatedIds));
            result.AppendLine("Task status:    " + task.State);
            result.AppendLine("Task queued:    " + task.QueueTime.NormalFormatDateAndTimeWithSecondsWithTimeZone());
            if (task.StartTime.HasValue)
            {
                result.AppendLine("Task started:   " + task.StartTime.NormalFormatDateAndTimeWithSecondsWithTimeZone());
            }
            if (task.CompletedTime.HasValue)
            {
                result.AppendLine("Task completed: " + task.CompletedTime.NormalFormatDateAndTimeWithSecondsWithTimeZone());
            }
            // A duration line appears once either time is known, so a task that has started but
            // not finished still shows one.
            if (task.StartTime.HasValue || task.CompletedTime.HasValue)
            {
                result.AppendLine("Task duration:  " + Humanize.FriendlyDuration(task.GetDuration()));
            }

            // Version and node lines are left out when blank, and the node line shows the name
            // taken from the stored node id.
            if (!string.IsNullOrWhiteSpace(task.ServerVersion))
            {
                result.AppendLine("Server version: " + task.ServerVersion);
            }

            if (!string.IsNullOrWhiteSpace(task.ServerNodeId))
            {
                result.AppendLine("Server node:    " + Core.Model.Clustering.CalvaDorNode.ExtractNameFromId(task.ServerNodeId));
            }
        }
    }
}
