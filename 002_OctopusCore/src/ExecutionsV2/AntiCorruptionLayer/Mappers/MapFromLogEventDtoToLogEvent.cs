/*
 * Rebuilds a log event from its DTO by copying fields directly. The optional error, with its inner
 * exception chain, is converted through the exception mapper.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Shared.Diagnostics;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromLogEventDtoToLogEvent
{
    public static LogEvent Map(LogEventDto dto)
    {
        return new LogEvent(
            dto.CorrelationId,
            dto.Category,
            dto.MessageText,
            MapFromLogEventExceptionDtoToKnownExecutionException.Map(dto.Error),
            dto.Occurred,
            dto.ProgressPercentage);
    }
}
