/*
 * Turns a task's output into plain text. When a parsed activity tree is present, it is rendered
 * depth-first: each node gets a "Status: Name" header followed by its trimmed, non-empty log
 * lines, and children are indented two more spaces per level. Otherwise the raw plain-text log is
 * returned as it is.
 */
using System;
using System.Linq;
using System.Text;
using Octopus.Core.Model;
using Octopus.Shared.Activities;

namespace Octopus.Portal.ViewModels.Tasks
{
    public class TaskOutputTextFormatter
    {
        private const string IndentationString = "  ";

        public string Format(Task task, TaskOutputModel model)
        {
            // If the parsing failed, don't try to process errors we don't know the structure of.
            if (model.ActivityLog == null)
            {
                return model.PlainTextLog;                                
            }
            return RenderLog(model.ActivityLog);
        }

        private static string RenderLog(ActivityElement log)
        {
            var result = new StringBuilder();
            RenderNode(result, log, string.Empty);
            return result.ToString();
        }

        private static void RenderNode(StringBuilder result, ActivityElement activityElement, string indent)
        {
            result.Append(indent);
            result.Append(activityElement.Status).Append(": ").Append(activityElement.Name).AppendLine();
            // Splitting on each character of the newline sequence turns a CR LF pair into an empty
            // fragment, which the length filter drops, so both CR and LF line breaks are handled.
            var lines = (activityElement.Log ?? string.Empty).Split(Environment.NewLine.ToCharArray())
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Select(l => indent + l);
            result.AppendLine(string.Join(Environment.NewLine, lines));
            result.AppendLine();
            if (activityElement.Children == null)
                return;
            foreach (var child in activityElement.Children)
            {
                RenderNode(result, child, indent + IndentationString);
            }
        }
    }
}
