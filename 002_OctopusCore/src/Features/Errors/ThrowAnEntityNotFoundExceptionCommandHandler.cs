/*
 * Handles ThrowAnEntityNotFoundExceptionCommand by always faulting the returned task with
 * EntityNotFoundException.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Errors.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Errors
{
    public class ThrowAnEntityNotFoundExceptionCommandHandler
        : IHandleCommand<ThrowAnEntityNotFoundExceptionCommand, ThrowAnEntityNotFoundExceptionResponse>
    {
        public async Task<ThrowAnEntityNotFoundExceptionResponse> Handle(ThrowAnEntityNotFoundExceptionCommand request,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Thrown with no arguments, so this exception carries no entity name or message.
            throw new EntityNotFoundException();
        }
    }
}
