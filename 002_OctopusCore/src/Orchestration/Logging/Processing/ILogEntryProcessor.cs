/*
 * Processes activity log entries one at a time with their correlation id, with an explicit Flush
 * and disposal.
 */
using System;
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Orchestration.Logging.Processing;

public interface ILogEntryProcessor : IDisposable
{
    void Process(CorrelationId correlationId, ActivityLogEntry entry);
    void Flush();
}
