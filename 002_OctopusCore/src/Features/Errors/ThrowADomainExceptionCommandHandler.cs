/*
 * Handles ThrowADomainExceptionCommand by throwing DomainException on every call, ignoring the
 * request and the token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Errors.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Errors
{
    public class ThrowADomainExceptionCommandHandler
        : IHandleCommand<ThrowADomainExceptionCommand, ThrowADomainExceptionResponse>
    {
        public async Task<ThrowADomainExceptionResponse> Handle(ThrowADomainExceptionCommand request,
            CancellationToken cancellationToken)
        {
            // Handle is async, so the throw below faults the returned task rather than escaping
            // the call directly.
            await Task.CompletedTask;
            throw new DomainException();
        }
    }
}
