/*
 * Turns errors into KnownExecutionErrorDto values for messages: from a plain message, from an
 * exception and its inner-exception chain, or from a stored KnownExecutionError model. Both
 * recursive builders mirror their source's chain, one DTO per level.
 */
using System;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Shared.Util;

namespace CalvaDor.ExecutionsV2.Integrations;

public static class KnownExecutionErrorDtoMapper
{
    public static KnownExecutionErrorDto FromGeneralError(string errorMessage)
    {
        // A general error has no stack trace, type name or inner error, so the message also serves
        // as the original-error text.
        return new KnownExecutionErrorDto(errorMessage,
            null,
            null,
            errorMessage,
            KnownExecutionErrorType.General,
            null);
    }

    public static KnownExecutionErrorDto FromException(Exception exception)
    {
        // Message, stack trace, type name and ToString all come from the returned exception.
        var actualException = exception.EnsureExceptionHasStackTrace();
        var innerException = actualException.InnerException;
        // Recursion follows the InnerException chain, so A wrapping B wrapping C gives three
        // nested DTOs, ending with null.
        var result = innerException is not null ? FromException(innerException) : null;
        return new KnownExecutionErrorDto(
            actualException.Message,
            actualException.StackTrace,
            actualException.GetType().FullName!,
            actualException.ToString(),
            Model.KnownExecutionError.GetExecutionExceptionType(exception),
            result);
    }

    /// <summary>
    /// Lets nullable analysis know a non-null model always gives a non-null DTO.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(error))]
    public static KnownExecutionErrorDto? FromKnownExecutionError(Model.KnownExecutionError? error)
    {
        if (error == null) return null;

        return new KnownExecutionErrorDto(error.Message,
            error.StackTrace,
            error.ExceptionTypeFullName,
            error.OriginalErrorAsString,
            error.ErrorType,
            FromKnownExecutionError(error.InnerError));
    }
}
