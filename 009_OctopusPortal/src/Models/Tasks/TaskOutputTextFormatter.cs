/*
 * Renders task output as plain text. It returns the plain-text log as it is, or walks the activity
 * tree depth first, indenting each level two more spaces than its parent.
 */
using System.Linq;
using System.Text;
using Octopus.Shared.Activities;

namespace Octopus.Portal.Models.Tasks
{
    public class TaskOutputTextFormatter
    {
        const string IndentationString = "  ";

        public string Format(Octopus.Core.Model.Task task, TaskOutputModel model)
        {
            // When no activity tree was decoded, the plain-text log is returned, and that is null
            // if the attachment was missing.
            if (model.ActivityLog == null)
                return model.PlainTextLog;

            return RenderLog(model.ActivityLog);
        }

        static string RenderLog(ActivityElement log)
        {
            var result = new StringBuilder();
            RenderNode(result, log, string.Empty);
            return result.ToString();
        }

        static void RenderNode(StringBuilder result, ActivityElement activityElement, string indent)
        {
            result.Append(indent);
            // Each node starts with a "Status: Name" line behind its indent; for example, a child
            // of the root starts with two spaces.
            result.Append(activityElement.Status).Append(": ").Append(activityElement.Name).AppendLine();

            // Splitting on both the CR and LF characters leaves empty pieces between them, and the
            // length filter drops those along with blank lines. Each kept line gets the node's
            // indent.
            var lines = from line in (activityElement.Log ?? string.Empty).Split(System.Environment.NewLine.ToCharArray()) 
                        let trimmedLine = line.Trim() 
                        where trimmedLine.Length > 0 
                        select indent + trimmedLine;

            result.AppendLine(string.Join(System.Environment.NewLine, lines));
            // This blank line separates one node's block from the next, even when the node had no
            // log lines.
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
