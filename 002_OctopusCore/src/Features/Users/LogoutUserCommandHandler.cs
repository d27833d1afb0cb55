/*
 * Logs a user out in two steps. It first invalidates the cached authentication for the command's
 * principal. It then publishes a UserLoggedOutEvent carrying the principal's id, converted to a
 * user id. The response carries no data.
 */
using Octopus.Core.Authentication;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users;

public class LogoutUserCommandHandler : IHandleCommand<LogoutUserCommand, LogoutUserResponse>
{
    readonly IMediator mediator;
    readonly IAuthCache authCache;

    public LogoutUserCommandHandler(IMediator mediator, IAuthCache authCache)
    {
        this.mediator = mediator;
        this.authCache = authCache;
    }
    
    public async Task<LogoutUserResponse> Handle(LogoutUserCommand command, CancellationToken cancellationToken)
    {
        authCache.InvalidateFor(command.OctopusPrincipal);
        // The principal's Id is converted with ToUserId because the event takes a user id.
        await mediator.Publish(new UserLoggedOutEvent(command.OctopusPrincipal.Id.ToUserId()), cancellationToken);
        return new LogoutUserResponse();
    }
}
