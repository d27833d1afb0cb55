/*
 * Produces a plain-text dump of a server task's activity logs, with a task header in front of each
 * log. The Render overload without related IDs uses the task ID alone. The header lists the task
 * ID, related IDs, state and queue time. Start, completion, duration, server version and node
 * lines appear only when those values are set.
 */
using System;
using System.Text;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.ServerTasks
{
    public class TaskRawRenderer
    {
        readonly IClock clock;

        public TaskRawRenderer(IClock clock)
        {
            this.clock = clock;
        }

        public string Render(ServerTask task, System.Collections.Generic.IList<ActivityLogTreeNode> activityLogs)
        {
            // If we don't have any special related ID info, just put in the task ID
            return Render(task, activityLogs, new System.Collections.Generic.List<string> { task.Id });
        }

        public string Render(ServerTask task, System.Collections.Generic.IList<ActivityLogTreeNode> activityLogs, System.Collections.Generic.IList<string> relatedIds)
        {
            StringBuilder sb = new StringBuilder();
            // Logs are separated by two line breaks inserted before every log but the first, and
            // an empty list yields an empty string.
            for (int loop = 0; loop < activityLogs.Count; loop++)
            {
                if (loop > 0)
                {
                    sb.AppendLine().AppendLine();
                }

                RenderLog(sb, task, activityLogs[loop], relatedIds);
            }

            return sb.ToString();
        }

        void RenderLog(StringBuilder sb, ServerTask task, ActivityLogTreeNode log, System.Collections.Generic.IList<string> relatedIds)
        {
            // The header is repeated for every log rather than written once for the whole output.
            RenderTaskHeader(task, sb, relatedIds);
            sb.AppendLine();
            sb.Append(ActivityLogTextFormatter.Render(log));
        }

        // ReSharper disable PossibleInvalidOperationException
        void RenderTaskHeader(ServerTask task, StringBuilder result, System.Collections.Generic.IList<string> relatedIds)
        {
            result.AppendLine("Task ID:        " + task.Id);
            result.AppendLine("Related IDs:    " + String.Join(", ", relatedIds));
            result.AppendLine("Task status:    " + task.State);
            result.AppendLine("Task queued:    " + task.QueueTime.NormalFormatDateAndTimeWithSecondsWithTimeZone());
            if (task.StartTime.HasValue)
                result.AppendLine("Task started:   " + task.StartTime.NormalFormatDateAndTimeWithSecondsWithTimeZone());

            if (task.CompletedTime.HasValue)
                result.AppendLine("Task completed: " + task.CompletedTime.NormalFormatDateAndTimeWithSecondsWithTimeZone());

            // The duration line appears once the task has started or completed, and GetDuration is
            // given the clock's current UTC time.
            if (task.StartTime.HasValue || task.CompletedTime.HasValue)
                result.AppendLine("Task duration:  " + task.GetDuration(clock.GetUtcTime()).FriendlyDuration());

            if (!string.IsNullOrWhiteSpace(task.ServerVersion))
                result.AppendLine("Server version: " + task.ServerVersion);

            // Shows only the name extracted from the stored node ID.
            if (!string.IsNullOrWhiteSpace(task.ServerNodeId))
                result.AppendLine($"Server node:    {CalvaDorNode.ExtractNameFromId(task.ServerNodeId)}");
        }
    }
}
