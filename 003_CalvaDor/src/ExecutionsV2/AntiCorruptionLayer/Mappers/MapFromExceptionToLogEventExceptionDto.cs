/*
 * Converts an exception into a LogEventExceptionDto. It recurses into InnerException, so the whole
 * exception chain becomes nested DTOs that end in null.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromExceptionToLogEventExceptionDto
{
    [return: NotNullIfNotNull(nameof(exception))]
    public static LogEventExceptionDto? Map(Exception? exception)
    {
        if (exception == null)
            return null;

        // Message, StackTrace and the full ToString text are stored side by side, and the
        // execution exception type is classified from the exception itself.
        return new LogEventExceptionDto(exception.Message,
            exception.StackTrace,
            exception.ToString(),
            Map(exception.InnerException),
            KnownExecutionError.GetExecutionExceptionType(exception));
    }
}
