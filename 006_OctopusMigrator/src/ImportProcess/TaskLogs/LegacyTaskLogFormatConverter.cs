/*
 * Converts one legacy task log entry, stored as a JSON array, into the current encoded log line
 * for the same file. The entry is parsed token by token into an ActivityLogEntry; entries older
 * than context.Oldest are counted as too old and dropped, and the rest are encoded with
 * LogEncoder. Any parse or encode failure is counted as an error and logged, and null is returned
 * instead of an exception.
 */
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
    public class LegacyTaskLogFormatConverter : ITaskLogFormatConverter
    {
        /// <summary>
        /// A first element of L marks a log entry, which carries an extra internal HTML field; a
        /// first element of P marks a progress entry, which carries a percentage instead.
        /// </summary>
        private const string LogPrefix = "L";
        private const string ProgressPrefix = "P";

        readonly ImportContext context;
        readonly ILog log = Octopus.Shared.Diagnostics.Log.Octopus();

        public LegacyTaskLogFormatConverter(ImportContext context)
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

                string correlationId;
                var entry = ConvertEntry(reader, out correlationId);
                if (entry == null)
                    return null;

                // Only entries strictly before Oldest are skipped; an entry at exactly Oldest is
                // kept.
                if (context.Oldest > entry.OccurredAt)
                {
                    context.Result.Increment(ReplaceStatus.SkippedTooOld, "TaskLog line");
                    return null;
                }

                var newLogLine = EncodeNewFormat(correlationId, entry);
                return new TaskLogLine(input.FileName, newLogLine);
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

            // Reads the first token; anything other than an opening bracket returns null, so
            // Process drops the line without counting it.
            reader.Read();
            if (reader.TokenType != JsonToken.StartArray)
                return null;
            return reader;
        }

        /// <summary>
        /// Reads the array elements in a fixed order: type, correlation id, timestamp, category
        /// name, server identity and text, then internal HTML for L or percent complete for P. An
        /// unknown type or a missing timestamp throws, and Process catches it.
        /// </summary>
        static ActivityLogEntry ConvertEntry(JsonReader reader, out string correlationId)
        {
            var logType = reader.ReadAsString();
            if (logType != LogPrefix && logType != ProgressPrefix)
                throw new ArgumentException("Invalid log entry");

            correlationId = reader.ReadAsString();
            var timestamp = reader.ReadAsDateTimeOffset();
            if (timestamp == null)
                throw new ArgumentException("Log entries must have a date on which they occurred");

            var categoryValue = reader.ReadAsString();
            // Enum.Parse throws on a category name it does not recognise, and Process counts that
            // as an error.
            var category = (ActivityLogEntryCategory)Enum.Parse(typeof(ActivityLogEntryCategory),
                categoryValue);
            var serverIdentity = reader.ReadAsString();
            var logText = reader.ReadAsString();
            var internalHtml = logType == LogPrefix ? reader.ReadAsString() : null;
            var percentComplete = logType == ProgressPrefix ? reader.ReadAsInt32() : null;

            var logEntry = new ActivityLogEntry(
                timestamp.Value,
                category,
                logText,
                internalHtml,
                percentComplete);

            return logEntry;
        }

        static string EncodeNewFormat(string correlationId, ActivityLogEntry entry)
        {
            var encoder = new LogEncoder();
            var sw = new StringWriter();
            sw.Write(encoder.Encode(correlationId.ToCorrelationId(), entry));
            // TrimEnd strips any trailing whitespace or newline that the encoder emits, so the
            // writer receives a bare line.
            return sw.ToString().TrimEnd();
        }
    }
}
