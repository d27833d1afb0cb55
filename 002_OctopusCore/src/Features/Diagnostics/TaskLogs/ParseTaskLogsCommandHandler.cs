/*
 * Turns exported task log files into activity log trees, one per file whose first line starts with
 * "Task ID:". Handle decodes each file as UTF-8, reads key/value pairs from the first nine lines
 * through GetHeader, then scans the remaining lines one by one. A stack of correlation ids tracks
 * nesting: step header lines push, pop or replace the top entry by comparing their indentation
 * with the previous header's. Timestamped lines are appended under whichever correlation is on
 * top, together with any pipe-prefixed continuation lines that follow them as details. Files that
 * fail the first-line check are logged and left out of the response.
 */
using System.Text;
using System.Text.RegularExpressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Diagnostics.TaskLogs.MessageContracts;
using Octopus.Core.Model.Logging;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Diagnostics.TaskLogs
{
    public class ParseTaskLogsCommandHandler : IHandleCommand<ParseTaskLogsCommand, ParseTaskLogsResponse>
    {
        /// <summary>
        /// Number of header lines: GetHeader receives indices 0 to 8 and the body scan starts at
        /// index 9.
        /// </summary>
        const int LineActualTaskStarts = 9;
        readonly ILogger logger;
        readonly IClock clock;

        public ParseTaskLogsCommandHandler(ILogger logger, IClock clock)
        {
            this.logger = logger;
            this.clock = clock;
        }

        /// <summary>
        /// All work is synchronous; awaiting a completed task never yields.
        /// </summary>
        public async Task<ParseTaskLogsResponse> Handle(ParseTaskLogsCommand command, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var taskLogs = new List<ActivityLogTreeNode>();

            foreach (var file in command.Files)
            {
                // StringReader splitting accepts \n, \r\n and \r endings, and an empty file yields
                // no lines, which the check below rejects.
                var lines = SplitToLines(Encoding.UTF8.GetString(file.Value)).ToArray();

                if (lines.Length == 0 || !lines[0].StartsWith("Task ID:"))
                {
                    logger.Warning("File {File} does not seem to be a valid task log.", file.Key);
                    continue;
                }

                // The range slice throws if a file that passes the first-line check has fewer than
                // nine lines.
                var header = GetHeader(lines[..LineActualTaskStarts]);

                // The bottom of the stack is the file's root correlation; every step header nests
                // relative to the current top.
                var correlations = new Stack<CorrelationId>();
                correlations.Push(NewCorrelationId());
                // The options request details and verbose entries and set no practical limit on
                // entries per node.
                var activityLogBuilder = new ActivityLogTreeNode(correlations.Peek(), new ActivityLogOptions { IncludeDetails = true, IncludeVerbose = true, MaxEntriesPerNode = int.MaxValue })
                {
                    Name = file.Key,
                    Started = header.Started,
                    Ended = header.Completed,
                    Status = header.Status,
                };
                // Both server facts are stamped with the header's start time and are added before
                // any body entry.
                activityLogBuilder.Append(correlations.Peek(), new ActivityLogEntry(header.Started, ActivityLogEntryCategory.Info, $"Server Version: {header.ServerVersion}"));
                activityLogBuilder.Append(correlations.Peek(), new ActivityLogEntry(header.Started, ActivityLogEntryCategory.Info, $"Server Node: {header.ServerNode}"));

                var indent = 0;
                // Fallback time for Finished entries written before the first timestamped line;
                // after that it holds the most recently parsed entry time.
                var timestamp = clock.GetUtcTime();
                for (var lineNumber = LineActualTaskStarts; lineNumber < lines.Length; lineNumber++)
                {
                    var line = lines[lineNumber];

                    // Matches step header lines, that is whitespace, a pipe, whitespace, then text
                    // such as "== Success: Deploy =="; group 2 is the step name and group 1 is not
                    // used.
                    var topNodeMatch = Regex.Match(line, @"^\s+\|\s+== (\w+:) (.+) ==$");
                    if (topNodeMatch.Success)
                    {
                        var equals = line.Split('=')[0];
                        // Depth comes from the width of the text before the first '=': a
                        // six-character prefix gives (6 - 2) / 2 = 2, and a four-character prefix
                        // gives 1.
                        var current = (equals.Length - 2) / 2;

                        // Only one level is pushed or popped per header, even when the depth
                        // changes by more than one.
                        if (current > indent)
                        {
                            // started child
                            correlations.Push(NewCorrelationId(correlations.Peek()));
                        }
                        else if (current < indent)
                        {
                            // finished
                            activityLogBuilder.Append(correlations.Peek(), new ActivityLogEntry(timestamp, ActivityLogEntryCategory.Finished, "Finished"));
                            correlations.Pop();
                        }
                        else if (current != 0)
                        {
                            // replacing step
                            activityLogBuilder.Append(correlations.Peek(), new ActivityLogEntry(timestamp, ActivityLogEntryCategory.Finished, "Finished"));
                            // Popping and then pushing gives the new sibling the same parent as
                            // the step it replaces.
                            correlations.Pop();
                            correlations.Push(NewCorrelationId(correlations.Peek()));
                        }

                        // When both depths are 0, none of the branches above runs, so the header
                        // stays on the current correlation.
                        indent = current;
                        // The planned entry has no timestamp and is added to the step that was
                        // just opened or replaced, or else to the current top.
                        activityLogBuilder.Append(correlations.Peek(), new ActivityLogEntry(ActivityLogEntryCategory.Planned, topNodeMatch.Groups[2].Value));
                    }

                    // This is not an else branch, so every line is tested against both patterns; a
                    // step header line cannot match this one because the pattern requires the line
                    // to start with digits.
                    var match = Regex.Match(line, @"^(\d{2}:\d{2}:\d{2})\s+(\w+)\s+\|\s+(.*)$");
                    if (match.Success)
                    {
                        // Only the time of day comes from the line; the date is taken from the
                        // header's start, so every entry gets the start date.
                        timestamp = DateTimeOffset.Parse($"{header.Started:yyyy-MM-dd} {match.Groups[1].Value}");
                        var category = match.Groups[2].Value.ToEnum<ActivityLogEntryCategory>();
                        var mainText = match.Groups[3].Value;

                        var idx = lineNumber + 1;

                        // A timestamped line at the end of the file has no following lines to read
                        // details from.
                        if (idx >= lines.Length)
                        {
                            activityLogBuilder.Append(correlations.Peek(), new ActivityLogEntry(timestamp, category, mainText));
                            continue; // end of file
                        }

                        // A continuation line is whitespace, a pipe, more whitespace, then a
                        // non-space character; each one is prefixed with \r\n, so details starts
                        // with a line break when present and is empty otherwise.
                        var detailsMatch = Regex.Match(lines[idx], @"^\s+\|\s+([^ ].*)$");
                        var details = string.Empty;
                        while (detailsMatch.Success)
                        {
                            details += $"\r\n{detailsMatch.Groups[1].Value}";
                            idx++;
                            // Match.Empty is unsuccessful, so the loop stops at the end of the
                            // file.
                            detailsMatch = idx < lines.Length ? Regex.Match(lines[idx], @"^\s+\|\s+([^ ].*)$") : Match.Empty;
                        }

                        // The outer loop still visits these continuation lines later; they cannot
                        // match the timestamp pattern because they start with whitespace.
                        activityLogBuilder.Append(correlations.Peek(), new ActivityLogEntry(timestamp, category, mainText, details));
                    }
                }

                activityLogBuilder.Flush();
                taskLogs.Add(activityLogBuilder);
            }

            // Skipped files take no slot, so the array can be shorter than the command's file
            // count; an empty dictionary gives an empty array.
            return new ParseTaskLogsResponse(taskLogs.ToArray());
        }

        /// <summary>
        /// Lazily yields each line without its terminator; the reader is disposed when enumeration
        /// ends.
        /// </summary>
        static IEnumerable<string> SplitToLines(string input)
        {
            using var reader = new StringReader(input);

            while (reader.ReadLine() is { } line)
            {
                yield return line;
            }
        }

        /// <summary>
        /// A child id is the parent's string form, a slash and a new GUID, so nested ids form a
        /// slash-separated path from the root.
        /// </summary>
        static CorrelationId NewCorrelationId(CorrelationId? parent = null) => new(parent != null ? $"{parent}/{Guid.NewGuid()}" : Guid.NewGuid().ToString());

        /// <summary>
        /// Reads "Key: value" lines until the first blank line or the end of the slice. Keys
        /// outside the switch, including "Task ID", are ignored, and keys that never appear keep
        /// their defaults.
        /// </summary>
        Header GetHeader(string[] lines)
        {
            // Keys may contain only letters and spaces, and the colon must be followed by at least
            // one space.
            var headerRegex = new Regex("^([A-Za-z ]+): +(.+)$");
            var header = new Header();
            foreach (var line in lines)
            {
                if (line.Trim().Length == 0)
                {
                    return header;
                }

                var match = headerRegex.Match(line);
                if (!match.Success)
                {
                    // Logging does not stop the loop: a failed match has empty groups, so no case
                    // below applies and the line is ignored.
                    logger.Warning("Unexpected line: {Line}", line);
                }

                var key = match.Groups[1].Value;
                var value = match.Groups[2].Value;

                switch (key)
                {
                    case "Task status":
                        header.Status = value.ToEnum<ActivityStatus>();
                        break;
                    case "Task started":
                        // DateTimeOffset.Parse throws on text it cannot read, which fails the
                        // whole command, including files already parsed.
                        header.Started = DateTimeOffset.Parse(value);
                        break;
                    case "Task completed":
                        header.Completed = DateTimeOffset.Parse(value);
                        break;
                    case "Server version":
                        header.ServerVersion = value;
                        break;
                    case "Server node":
                        header.ServerNode = value;
                        break;
                }
            }

            return header;
        }

        /// <summary>
        /// Holds the values read from the header lines; a field that is not found keeps its
        /// default, which is DateTimeOffset.MinValue for the dates.
        /// </summary>
        private class Header
        {
            public DateTimeOffset Started { get; set; }
            public DateTimeOffset Completed { get; set; }
            public ActivityStatus Status { get; set; }
            public string ServerVersion { get; set; } = string.Empty;
            public string ServerNode { get; set; } = string.Empty;
        }
    }
}
