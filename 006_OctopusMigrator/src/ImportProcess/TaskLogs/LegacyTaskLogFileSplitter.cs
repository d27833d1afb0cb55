/*
 * Splits a legacy task log stream in which a line of the form %%name%% starts a new file and the
 * lines after it belong to that file. A header sets shared state (the original id taken from the
 * file name and its remapped id), so lines must reach a single instance in stream order. Content
 * lines are rewritten to the remapped id and tagged with its .txt file name. Lines under an
 * unmapped header or before any header are counted as skipped.
 */
using System;
using System.IO;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ImportProcess.TaskLogs
{
    public class LegacyTaskLogFileSplitter : ITaskLogFileSplitter
    {
        readonly ImportContext context;

        private string remappedId;
        private string originalId;

        public LegacyTaskLogFileSplitter(ImportContext context)
        {
            this.context = context;
        }

        public TaskLogLine Split(string currentLine)
        {
            // Length > 4 requires at least one character between the markers; for example,
            // "%%abc.txt%%" yields the file name "abc.txt" and the original id "abc".
            if (currentLine.StartsWith("%%") && currentLine.EndsWith("%%") && currentLine.Length > 4)
            {
                ParseLogHeaderLine(currentLine);
            }
            else
            {
                if (remappedId != null)
                {
                    return ParseTaskLogLine(currentLine);
                }

                if (remappedId == null)
                {
                    context.Result.Increment(ReplaceStatus.SkippedIncomplete, "TaskLog line");
                }
            }
            return null;
        }

        static string ExtractOriginalId(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName);
        }

        private TaskLogLine ParseTaskLogLine(string currentLine)
        {
            // Trims byte-order-mark and zero-width-space characters from both ends, then replaces
            // every occurrence of the original id. Lines that are blank afterwards are dropped.
            currentLine = currentLine.Trim(new[] { '\uFEFF', '\u200B' }).Replace(originalId, remappedId);

            var entry = new TaskLogLine($"{remappedId}.txt", currentLine);
            if (!String.IsNullOrWhiteSpace(entry.Entry))
                return entry;
            return null;
        }

        void ParseLogHeaderLine(string currentLine)
        {
            var fileName = currentLine.Substring(2, currentLine.Length - 4);

            // Cleared first so that lines after an unmapped header are skipped instead of going to
            // the previous file.
            remappedId = null;
            originalId = ExtractOriginalId(fileName);
            if (originalId == null)
            {
                context.Result.Increment(ReplaceStatus.SkippedIncomplete, "TaskLog file");
                return;
            }

            remappedId = context.IdentityMap.RemapOptional(originalId);
            if (remappedId == null)
                context.Result.Increment(ReplaceStatus.SkippedIncomplete, "TaskLog file");
        }
    }
}
