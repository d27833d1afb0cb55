/*
 * Rebuilds a KnownExecutionError from its DTO. It copies the message, stack trace, exception type
 * name, original error text and error type. It maps the inner error by calling itself.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Common.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromKnownExecutionErrorDtoToKnownExecutionError
{
    [return: NotNullIfNotNull(nameof(dto))]
    public static KnownExecutionError? Map(KnownExecutionErrorDto? dto)
    {
        // The null check also ends the recursion: a DTO with a null InnerError gives an error
        // whose inner error is null.
        if (dto is null)
        {
            return null;
        }

        // The id comes from KnownExecutionErrorId's parameterless constructor, because the DTO
        // carries no id.
        return new KnownExecutionError(
            new KnownExecutionErrorId(),
            dto.Message,
            dto.StackTrace,
            dto.ExceptionTypeFullName,
            dto.OriginalErrorAsString,
            dto.ErrorType,
            Map(dto.InnerError));
    }
}
