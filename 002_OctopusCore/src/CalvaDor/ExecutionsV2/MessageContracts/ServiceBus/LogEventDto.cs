using Octopus.Diagnostics;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// One task log entry as messages carry it: the log block it belongs to (by correlation id), its
/// category and text, the error it reports, when it occurred and the progress it reports.
/// </summary>
public record LogEventDto(
    string CorrelationId,
    LogCategory Category,
    string MessageText,
    LogEventExceptionDto? Error,
    DateTimeOffset Occurred,
    int ProgressPercentage = 0);
