/*
 * Converts an exception DTO into a known execution exception and recurses through the inner
 * exceptions, so the whole chain is rebuilt.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.ExecutionsV2.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromLogEventExceptionDtoToKnownExecutionException
{
    /// <summary>
    /// A null DTO gives null, and the attribute tells the compiler that a non-null DTO gives a
    /// non-null result.
    /// </summary>
    [return: NotNullIfNotNull(nameof(dto))]
    public static KnownExecutionException? Map(LogEventExceptionDto? dto)
    {
        if (dto is null)
            return null;

        return new KnownExecutionException(
            dto.Message,
            dto.StackTrace,
            dto.OriginalExceptionToString,
            Map(dto.InnerException),
            dto.KnownExecutionErrorType);
    }
}
