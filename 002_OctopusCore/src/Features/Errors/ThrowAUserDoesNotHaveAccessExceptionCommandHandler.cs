/*
 * Handles ThrowAUserDoesNotHaveAccessExceptionCommand by always faulting its task with
 * UserDoesNotHaveAccessException. No permission is actually checked first.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Errors.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Errors
{
    public class ThrowAUserDoesNotHaveAccessExceptionCommandHandler
        : IHandleCommand<ThrowAUserDoesNotHaveAccessExceptionCommand, ThrowAUserDoesNotHaveAccessExceptionResponse>
    {
        public async Task<ThrowAUserDoesNotHaveAccessExceptionResponse> Handle(
            ThrowAUserDoesNotHaveAccessExceptionCommand request,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The exception always names Permission.UserEdit with this fixed message, whatever
            // permissions the caller really holds.
            throw new UserDoesNotHaveAccessException(Permission.UserEdit, "You do not have the UserEdit permission");
        }
    }
}
