using System;
using System.IO;
using CalvaDor.MessageContracts.Diagnostics;
using Newtonsoft.Json;
using Octopus.Core.Model.Logging;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ImportProcess.TaskLogs
{
    /// <summary>
    /// Turns one task log line into the current encoding, or returns null when the line should be
    /// dropped.
    /// </summary>
    public class TaskLogFormatConverter : ITaskLogFormatConverter
    {
        readonly ImportContext context;
        readonly ILog log = Log.Octopus();

        public TaskLogFormatConverter(ImportContext context)
        {
            this.context = context;
        }

        public TaskLogLine Process(TaskLogLine input)
        {
            if (input == null)
                return null;

            try
            {
                var reader = OpenReader(input);
                if (reader == null)
                    return null;
                // Lets the reader continue past the first object, because an entry may be followed
                // by more JSON content on the same line.
                reader.SupportMultipleContent = true;

                var entry = ConvertEntry(reader, out var correlationId);
                if (entry == null)
                    return null;
                
                // Entries older than the import's cut-off are counted as too old and dropped.
                if (context.Oldest > entry.OccurredAt)
                {
                    context.Result.Increment(ReplaceStatus.SkippedTooOld, "TaskLog line");
                    return null;
                }
                
                var encodedLine = EncodeNewFormat(correlationId, entry);
                return new TaskLogLine(input.FileName, encodedLine);
            }
            catch (Exception ex)
            {
                context.Result.Increment(ReplaceStatus.Error, "Could not read task log line");
                log.Error(ex, $"Unable to read task log line: '{input}'");
                return null;
            }
        }

        static JsonTextReader OpenReader(TaskLogLine input)
        {
            var reader = new JsonTextReader(new StringReader(input.Entry));
            // Only a line that starts with a JSON object is treated as an entry; anything else
            // yields null.
            reader.Read();
            if (reader.TokenType == JsonToken.StartObject)
                return reader;
            return null;
        }

        static ActivityLogEntry ConvertEntry(JsonReader reader, out string correlationId)
        {
            var parsed = LogEncoder.ParseJson(reader);
            correlationId = parsed.Item1?.Value;
            return parsed.Item2;
        }

        static string EncodeNewFormat(string correlationId, ActivityLogEntry entry)
        {
            var encoder = new LogEncoder();
            var writer = new StringWriter();
            writer.Write(encoder.Encode(correlationId.ToCorrelationId(), entry));
            // Removes the trailing newline that the encoder writes, because the file writer adds
            // its own with WriteLine.
            return writer.ToString().TrimEnd();
        }
    }
}
