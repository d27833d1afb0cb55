/*
 * Appends activity log entries under a correlation id with an explicit time, exposes the root
 * correlation and last append time, and can flush or dispose.
 */
using System;
using Octopus.Core.Model.Logging;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.Orchestration.Logging;

public interface IServerLogWriter
{
    void Append(CorrelationId correlationId, ActivityLogEntry entry, DateTimeOffset appendDate);
    void Flush();
    void Dispose();
    RootCorrelationId RootCorrelationId { get; }
    DateTimeOffset LastAppended { get; }
}
