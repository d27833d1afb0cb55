// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Runtime.ExceptionServices;

namespace Octopus.Shared.Util;

public static class ExceptionStackTraceExtensions
{
    /// <summary>
    /// The exception itself, with a stack trace: one that was thrown keeps its own; one that was
    /// built but never thrown gets the stack of this call, so that what is stored about it always
    /// says where it came from.
    /// </summary>
    public static TException EnsureExceptionHasStackTrace<TException>(this TException exception) where TException : Exception
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (exception.StackTrace != null)
            return exception;
        ExceptionDispatchInfo.SetCurrentStackTrace(exception);
        return exception;
    }
}
