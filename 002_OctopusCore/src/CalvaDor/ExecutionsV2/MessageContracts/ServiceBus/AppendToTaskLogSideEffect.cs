using System.Collections.Generic;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Asks for task log entries to be written, in order; they may belong to several log blocks.
/// </summary>
public class AppendToTaskLogSideEffect : ISideEffect
{
    public List<LogEventDto> LogEvents { get; set; } = new();
}
