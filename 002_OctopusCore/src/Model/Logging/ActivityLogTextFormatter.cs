/*
 * Renders an activity log tree as plain text. Render starts at the root with indent "| ".
 * RenderNode writes each node's header line (status, name, "==" markers at summary level) with any
 * progress, then every entry's message and detail split into trimmed lines, then a separator line,
 * and recurses into children with two more spaces of indent. An entry's first non-empty line
 * carries its local time and padded category; later lines get 20 spaces instead, so all text lines
 * up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Octopus.Core.Model.Logging
{
    public static class ActivityLogTextFormatter
    {
        const int TimeFieldLength = 10;
        /// <summary>
        /// Splitting on each newline character separately turns "\r\n" into an empty piece, which
        /// the blank check in RenderNode skips.
        /// </summary>
        static readonly char[] chars = Environment.NewLine.ToCharArray();
        /// <summary>
        /// 20 is the time field (10), one space and the category field (9), so continuation lines
        /// align with first lines.
        /// </summary>
        static readonly string HeaderPrefix = new(' ', 20);

        /// <summary>
        /// Built for every enum value, padded to 9 characters; CategoryFieldLength is a const, so
        /// using it before its declaration is fine.
        /// </summary>
        static readonly Dictionary<ActivityLogEntryCategory, string> categoryMap =
            Enum.GetValues(typeof(ActivityLogEntryCategory)).Cast<ActivityLogEntryCategory>().ToDictionary(
                e => e,
                e => e.ToString().PadRight(CategoryFieldLength));

        const int CategoryFieldLength = 9;

        public static string Render(ActivityLogTreeNode node)
        {
            var output = new StringBuilder();

            RenderNode(output, node, "| ");

            return output.ToString();
        }

        static void RenderNode(StringBuilder output, ActivityLogTreeNode activityElement, string indent)
        {
            AppendNodeHeaderAndStatus(output, activityElement, indent);

            AppendProgress(output, activityElement);

            output.AppendLine();

            foreach (var logElement in activityElement.LogElements)
            {
                // A null Detail concatenates as an empty string, leaving only a trailing blank
                // piece that is skipped.
                var output2 = logElement.MessageText + Environment.NewLine + logElement.Detail;

                var firstLine = true;
                foreach (var line in output2.Split(chars))
                {
                    var trimmed = line.Trim();
                    if (trimmed == "")
                        continue;

                    if (firstLine)
                    {
                        // Example: an entry at 14:03:07 local time becomes "14:03:07  " (padded to
                        // 10) followed by " Info     ".
                        output.Append(logElement.OccurredAt
                                                .ToLocalTime()
                                                .ToString("HH:mm:ss")
                                                .PadRight(TimeFieldLength));
                        output.Append(' ').Append(categoryMap[logElement.Category]);
                        firstLine = false;
                    }
                    else
                    {
                        output.Append(HeaderPrefix);
                    }

                    output.Append(indent)
                          .Append("  ")
                          .AppendLine(trimmed);
                }
            }

            // Separator line after the node's entries, carrying only the prefix and indent.
            output.Append(HeaderPrefix).Append(indent).AppendLine();
            if (activityElement.Children == null)
                return;

            foreach (var child in activityElement.Children)
            {
                RenderNode(output, child, indent + "  ");
            }
        }

        static void AppendProgress(StringBuilder output, ActivityLogTreeNode activityElement)
        {
            // Progress shows only with a positive percentage and a non-blank message;
            // UpdateProgress sets the percentage to 0 at 100%, so finished progress disappears.
            if (activityElement.ProgressPercentage <= 0 || string.IsNullOrWhiteSpace(activityElement.ProgressMessage))
                return;

            output.Append(" [")
                  .Append(activityElement.ProgressMessage)
                  .Append(" (")
                  .Append(activityElement.ProgressPercentage)
                  .Append("%)]");
        }

        /// <summary>
        /// SuccessWithWarning prints as "Warning"; a summary-level node reads like "== Success:
        /// Deploy ==".
        /// </summary>
        static void AppendNodeHeaderAndStatus(StringBuilder output, ActivityLogTreeNode activityElement, string indent) => output
                                                                                                                                   .Append(HeaderPrefix)
                                                                                                                                   .Append(indent)
                                                                                                                                   .Append(activityElement.ShowAtSummaryLevel ? "== " : "")
                                                                                                                                   .Append(activityElement.Status == Resources.ActivityStatus.SuccessWithWarning ? "Warning" : activityElement.Status.ToString())
                                                                                                                                   .Append(": ")
                                                                                                                                   .Append(activityElement.Name)
                                                                                                                                   .Append(activityElement.ShowAtSummaryLevel ? " ==" : "");
    }
}
