using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// An event that carries task log entries written while its work ran; they are written to the
/// task log when the event is handled, and a handler may add the lines it buffered before sending it.
/// </summary>
public interface IEventWithTaskLogs
{
    List<LogEventDto> TaskLogs { get; }
}
