/*
 * Copies a LogEvent into a LogEventDto. Only its error goes through the exception DTO mapper.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromLogEventToLogEventDto
{
    public static LogEventDto Map(LogEvent dto) =>
        new(dto.CorrelationId,
            dto.Category,
            dto.MessageText,
            MapFromExceptionToLogEventExceptionDto.Map(dto.Error),
            dto.Occurred,
            dto.ProgressPercentage);
}
