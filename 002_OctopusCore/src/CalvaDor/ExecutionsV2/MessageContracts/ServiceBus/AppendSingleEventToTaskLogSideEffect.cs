using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Asks for one task log entry to be written.
/// </summary>
public record AppendSingleEventToTaskLogSideEffect(LogEventDto LogEvent) : ISideEffect;
