/*
 * Declares a command with no fields and an empty response. The matching handler always throws
 * EntityNotFoundException.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Errors.MessageContracts
{
    [MessageContract]
    public class ThrowAnEntityNotFoundExceptionCommand :
        ICommand<ThrowAnEntityNotFoundExceptionCommand, ThrowAnEntityNotFoundExceptionResponse>
    {
    }

    [MessageContract]
    public class ThrowAnEntityNotFoundExceptionResponse
    {
    }
}
