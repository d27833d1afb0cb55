/*
 * Task-log appender that turns LogEvents into ActivityLogEntry records and appends them to
 * IServerLogStorage under each event's correlation id. CanWrite skips events whose correlation id
 * starts with "ScheduledTasks", and RollingLogAppender accepts exactly those ids. Before storing,
 * FormatMessage merges any exception into the entry's detail and ends the detail with an assembly
 * and version line. The parameterless Flush does nothing, while the per-correlation Flush passes
 * through to storage.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.Logging;
using Octopus.Core.Properties;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Logging
{
    public class RelationalLogAppender : ITaskLogAppender
    {
        readonly IServerLogStorage logStorage;

        public RelationalLogAppender(IServerLogStorage logStorage)
        {
            this.logStorage = logStorage;
        }

        public void Flush()
        {
        }

        public void Flush(string correlationId)
        {
            logStorage.Flush(correlationId.ToCorrelationId());
        }

        public void WriteEvent(LogEvent logEvent)
        {
            if (!CanWrite(logEvent))
                return;

            FormatMessage(logEvent.Category, logEvent.MessageText, logEvent.Error, out var message, out var detail);

            // The entry keeps the event's time and progress percentage, with the category mapped
            // one to one to the activity log's own category.
            logStorage.Append(logEvent.CorrelationId.ToCorrelationId(), new ActivityLogEntry(
                logEvent.Occurred,
                ConvertCategory(logEvent.Category),
                message,
                detail,
                logEvent.ProgressPercentage));
        }

        static ActivityLogEntryCategory ConvertCategory(LogCategory category)
        {
            switch (category)
            {
                case LogCategory.Trace:
                    return ActivityLogEntryCategory.Trace;

                case LogCategory.Verbose:
                    return ActivityLogEntryCategory.Verbose;

                case LogCategory.Info:
                    return ActivityLogEntryCategory.Info;

                case LogCategory.Wait:
                    return ActivityLogEntryCategory.Wait;

                case LogCategory.Highlight:
                    return ActivityLogEntryCategory.Highlight;

                case LogCategory.Progress:
                    return ActivityLogEntryCategory.Progress;

                case LogCategory.Planned:
                    return ActivityLogEntryCategory.Planned;

                case LogCategory.Abandoned:
                    return ActivityLogEntryCategory.Abandoned;

                case LogCategory.Updated:
                    return ActivityLogEntryCategory.Updated;

                case LogCategory.Finished:
                    return ActivityLogEntryCategory.Finished;

                case LogCategory.Warning:
                    return ActivityLogEntryCategory.Warning;

                case LogCategory.Error:
                    return ActivityLogEntryCategory.Error;

                case LogCategory.Fatal:
                    return ActivityLogEntryCategory.Fatal;

                default:
                    // An unknown category value throws rather than being stored under a guessed
                    // category.
                    throw new ArgumentOutOfRangeException(nameof(category));
            }
        }

        public void WriteEvents(IEnumerable<LogEvent> logEvents)
        {
            foreach (var logEvent in logEvents)
            {
                WriteEvent(logEvent);
            }
        }

        /// <summary>
        /// The subclass overrides this filter with its exact opposite.
        /// </summary>
        protected virtual bool CanWrite(LogEvent logEvent)
        {
            var isRolledCorrelationId = RollingLogAppender.IsRolledCorrelationId(logEvent.CorrelationId.ToCorrelationId());
            return !isRolledCorrelationId;
        }

        /// <summary>
        /// A message that is only whitespace becomes empty. Detail stays null, and no version line
        /// is added, when there is no error or when the category is at or below Trace in enum
        /// order.
        /// </summary>
        static void FormatMessage(LogCategory category, string messageText, Exception? error, out string message, out string? detail)
        {
            message = string.IsNullOrWhiteSpace(messageText) ? string.Empty : messageText;
            detail = null;

            if (error == null && string.IsNullOrEmpty(message)) return;
            if (category <= LogCategory.Trace) return;

            if (error == null) return;
            // The message text and detail are taken from the exception that UnpackFromContainers
            // returns.
            var ex = error.UnpackFromContainers();
            var exceptionMessage = ex.Message;
            var exceptionDetail = ex.ToString();

            if (string.IsNullOrEmpty(message))
            {
                message = exceptionMessage;
                detail = exceptionDetail;
            }
            else
            {
                // Example: message "Deploy failed" with an exception whose Message is "Timeout"
                // and whose ToString starts with its type name gives detail "Timeout", a newline,
                // then the full exception text. If ToString already starts with the exception
                // message, it is not repeated.
                if (message != exceptionMessage && !exceptionDetail.StartsWith(exceptionMessage))
                    detail = exceptionMessage + Environment.NewLine;

                // When the exception message is blank, the prefix would be only a newline, so it
                // is replaced by the exception text alone.
                if (!string.IsNullOrWhiteSpace(detail))
                    detail += exceptionDetail;
                else
                    detail = exceptionDetail;
            }

            // Both branches above assign detail, so it is not null here. Trimming removes trailing
            // whitespace before the version line.
            detail = detail!.TrimEnd();

            if (detail.Length > 0)
            {
                detail += Environment.NewLine;
            }

            // Only entries that carry an error and are above Trace get this line, naming this
            // assembly and the application version.
            detail += $"{typeof(RelationalLogAppender).Assembly.GetName().Name} version {OctopusApplication.Version} ({OctopusApplication.InformationalVersion})";
        }
    }
}
