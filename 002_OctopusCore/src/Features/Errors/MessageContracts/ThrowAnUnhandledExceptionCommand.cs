/*
 * Declares a command with no fields and an empty response. Its handler always throws
 * DivideByZeroException instead of returning.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Errors.MessageContracts
{
    [MessageContract]
    public class ThrowAnUnhandledExceptionCommand :
        ICommand<ThrowAnUnhandledExceptionCommand, ThrowAnUnhandledExceptionResponse>
    {
    }

    [MessageContract]
    public class ThrowAnUnhandledExceptionResponse
    {
    }
}
