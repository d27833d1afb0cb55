using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// An exception written to the task log: its message, stack trace and full text, the exception
/// inside it (one level per nested exception) and the kind of known execution error it is.
/// </summary>
public record LogEventExceptionDto(
    string Message,
    string? StackTrace,
    string OriginalExceptionToString,
    LogEventExceptionDto? InnerException,
    KnownExecutionErrorType KnownExecutionErrorType);
