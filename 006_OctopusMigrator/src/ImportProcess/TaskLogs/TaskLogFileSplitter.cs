/*
 * Maps one current-format task log line to its target file after remapping ids. The line is a JSON
 * array whose first element is a file name, optionally followed by a slash and more text. The
 * original id is the file name up to its first underscore, remapped through context.IdentityMap.
 * The id is replaced throughout both the line and the file name, which is lowercased and given a
 * .txt extension. Unlike the legacy splitter, it keeps no state between lines.
 */
using System.IO;
using Newtonsoft.Json;
using Octopus.Shared;

namespace Octopus.Migrator.ImportProcess.TaskLogs
{
    public class TaskLogFileSplitter : ITaskLogFileSplitter
    {
        readonly ImportContext context;

        public TaskLogFileSplitter(ImportContext context)
        {
            this.context = context;
        }

        public TaskLogLine Split(string currentLine)
        {
            if (currentLine == null)
                return null;

            // Remap
            var fileName = GetFileNameFromTaskLogLine(currentLine);
            // A missing file name or id throws ControlledFailureException, which TaskLogImporter
            // catches to log and count an error.
            if (string.IsNullOrEmpty(fileName))
                throw new ControlledFailureException("Failed to find 'filename' for task log line.");

            var originalId = GetOriginalIdFromFilename(fileName);
            if (string.IsNullOrEmpty(originalId))
                throw new ControlledFailureException("Failed to find 'original id' for task log line.");

            // A line whose id has no mapping is skipped and counted as a skipped TaskLog file,
            // once for each such line.
            var remappedId = context.IdentityMap.RemapOptional(originalId);
            if (string.IsNullOrEmpty(remappedId))
            {
                context.Result.Increment(Octopus.Shared.Util.ReplaceStatus.SkippedIncomplete, "TaskLog file");
                return null;
            }

            currentLine = currentLine.Replace(originalId, remappedId);
            fileName = fileName.Replace(originalId, remappedId).ToLowerInvariant();

            // This isn't great, as the format knowledge is all over the place.
            return new TaskLogLine($"{fileName}.txt", currentLine);
        }

        /// <summary>
        /// Example: a first element of "abc_2/7" gives the file name "abc_2", from which
        /// GetOriginalIdFromFilename takes "abc".
        /// </summary>
        static string GetFileNameFromTaskLogLine(string currentLine)
        {
            var reader = new JsonTextReader(new StringReader(currentLine));
            reader.Read();
            var fileNameWithSequence =  reader.ReadAsString();
            var slashIndex = fileNameWithSequence.IndexOf("/", System.StringComparison.Ordinal);
            if (slashIndex == -1)
                return fileNameWithSequence;
            return fileNameWithSequence.Substring(0, slashIndex);
        }

        static string GetOriginalIdFromFilename(string filename)
        {
            var underScoreIndex = filename.IndexOf("_");;
            if (underScoreIndex == -1)
                return filename;

            return filename.Substring(0, underScoreIndex);
        }
    }
}
