/*
 * Declares a command with no fields and an empty response. Its handler always throws an access
 * exception instead of returning.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Errors.MessageContracts
{
    [MessageContract]
    public class ThrowAUserDoesNotHaveAccessExceptionCommand :
        ICommand<ThrowAUserDoesNotHaveAccessExceptionCommand, ThrowAUserDoesNotHaveAccessExceptionResponse>
    {
    }

    [MessageContract]
    public class ThrowAUserDoesNotHaveAccessExceptionResponse
    {
    }
}
