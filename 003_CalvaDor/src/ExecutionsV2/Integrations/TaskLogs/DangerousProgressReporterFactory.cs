/*
 * Builds one DangerousProgressReporter per correlation ID, and every reporter shares the same
 * injected task log appenders.
 */
using System.Collections.Generic;
using Octopus.Core.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Integrations.TaskLogs;

public class DangerousProgressReporterFactory(IEnumerable<ITaskLogAppender> appenders)
{
    public IProgressReporter Create(CorrelationId correlationId) =>
        new DangerousProgressReporter(
            appenders,
            correlationId);
}
