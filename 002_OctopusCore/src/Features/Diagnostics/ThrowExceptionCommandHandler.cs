/*
 * Handles the throw-exception command by failing on every call: Handle yields once, then throws a
 * plain Exception, so the returned task always faults and no response is ever produced.
 */
using Octopus.Core.Features.Diagnostics.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Diagnostics
{
    internal class ThrowExceptionCommandHandler : IHandleCommand<ThrowExceptionCommand, ThrowExceptionResponse>
    {
        public async Task<ThrowExceptionResponse> Handle(ThrowExceptionCommand command, CancellationToken cancellationToken)
        {
            await Task.Yield();
            throw new Exception("This action is supposed to fail.");
        }
    }
}
