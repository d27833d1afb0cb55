/*
 * Counterpart of RelationalLogAppender that writes only events whose correlation id starts with
 * "ScheduledTasks", compared case-insensitively, to the rolling log storage. The base class uses
 * the same static check to exclude those ids, so the two filters are exact complements.
 */
using System;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.Logging
{
    public class RollingLogAppender : RelationalLogAppender
    {
        public RollingLogAppender(IRollingServerLogStorage logStorage)
            : base(logStorage)
        {
        }

        protected override bool CanWrite(LogEvent logEvent)
        {
            return IsRolledCorrelationId(logEvent.CorrelationId);
        }

        public static bool IsRolledCorrelationId(CorrelationId correlationId)
        {
            return IsRolledCorrelationId(correlationId.Value);
        }

        static bool IsRolledCorrelationId(string correlationId)
        {
            return correlationId.StartsWith("ScheduledTasks", StringComparison.OrdinalIgnoreCase);
        }
    }
}
