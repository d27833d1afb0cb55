/*
 * Processes activity log entries keyed by correlation id, and supports explicit flushing and
 * disposal.
 */
using System;
using Octopus.Core.Model.Logging;

namespace CalvaDor.Orchestration.Logging.Processors
{
    public interface ILogEntryProcessor : IDisposable
    {
        void Process(string correlationId, ActivityLogEntry entry);
        void Flush();
    }
}
