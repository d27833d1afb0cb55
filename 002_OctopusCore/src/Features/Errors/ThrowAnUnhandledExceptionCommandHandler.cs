/*
 * Handles ThrowAnUnhandledExceptionCommand by always faulting the returned task with a plain
 * system exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Errors.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Errors
{
    public class ThrowAnUnhandledExceptionCommandHandler
        : IHandleCommand<ThrowAnUnhandledExceptionCommand, ThrowAnUnhandledExceptionResponse>
    {
        public async Task<ThrowAnUnhandledExceptionResponse> Handle(ThrowAnUnhandledExceptionCommand request,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // DivideByZeroException is a system type, not one of the application exception types
            // thrown by the sibling handlers.
            throw new DivideByZeroException();
        }
    }
}
