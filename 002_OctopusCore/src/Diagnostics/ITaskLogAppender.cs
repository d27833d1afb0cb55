/*
 * Appends log events to task logs one at a time or in batches, and flushes either everything or a
 * single correlation id.
 */
using System.Collections.Generic;
using Octopus.Shared.Diagnostics;

namespace Octopus.Core.Diagnostics;

public interface ITaskLogAppender
{
    void WriteEvent(LogEvent logEvent);

    void WriteEvents(IEnumerable<LogEvent> logEvents);

    void Flush();

    void Flush(string correlationId);
}
