/*
 * Turns the events held by a RecentInMemorySink into ActivityLogEntry records, one per event, in
 * the order GetRecentLogs returns them. Each record carries the rendered message, the timestamp, a
 * category mapped from the level and the unpacked exception text.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Logging;
using Octopus.Logging;
using Octopus.Shared.Util;
using Serilog.Events;

namespace CalvaDor.Infrastructure.Logging
{
    public static class RecentInMemorySinkExtensionMethods
    {
        /// <summary>
        /// Because of yield, the sink is read only when the result is enumerated, not when the
        /// method is called.
        /// </summary>
        public static IEnumerable<ActivityLogEntry> GetRecentActivityLogs(this RecentInMemorySink recentInMemorySink)
        {
            foreach (var logEvent in recentInMemorySink.GetRecentLogs())
            {
                var message = logEvent.RenderMessage();
                var timeStamp = logEvent.Timestamp;
                var category = GetCategory(logEvent.Level);
                
                yield return new ActivityLogEntry(
                    timeStamp,
                    category,
                    message,
                    logEvent.Exception?.UnpackFromContainers().ToString(),
                    null);
            }
        }
        
        /// <summary>
        /// Verbose and Debug both map to Verbose, and any level outside the known six falls back to
        /// Info.
        /// </summary>
        static ActivityLogEntryCategory GetCategory(LogEventLevel logEventLevel)
        {
            return logEventLevel switch
            {
                LogEventLevel.Verbose => ActivityLogEntryCategory.Verbose,
                LogEventLevel.Debug => ActivityLogEntryCategory.Verbose,
                LogEventLevel.Information => ActivityLogEntryCategory.Info,
                LogEventLevel.Warning => ActivityLogEntryCategory.Warning,
                LogEventLevel.Error => ActivityLogEntryCategory.Error,
                LogEventLevel.Fatal => ActivityLogEntryCategory.Fatal,
                _ => ActivityLogEntryCategory.Info
            };
        }
    }
}
