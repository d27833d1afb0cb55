using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Data;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Results;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.Users;

public class LoginUserCommandHandler : IHandleCommand<LoginUserCommand, LoginUserResponse>
{
    readonly IInvalidLoginTracker loginTracker;
    readonly ICreateUserResourceFromUser userResourceCreator;
    readonly IEnumerable<IDoesBasicAuthentication> basicAuthenticators;
    readonly IOctopusAuthenticationConfigurationStore authenticationConfigurationStore;
    readonly ISleep sleep;
    readonly IMediator mediator;
    public const string BuiltInAuthName = "BuiltInAuth";

    public LoginUserCommandHandler(IInvalidLoginTracker loginTracker,
                                   ICreateUserResourceFromUser userResourceCreator,
                                   IEnumerable<IDoesBasicAuthentication> basicAuthenticators,
                                   IOctopusAuthenticationConfigurationStore authenticationConfigurationStore,
                                   ISleep sleep,
                                   IMediator mediator)
    {
        this.loginTracker = loginTracker;
        this.userResourceCreator = userResourceCreator;
        this.basicAuthenticators = basicAuthenticators;
        this.authenticationConfigurationStore = authenticationConfigurationStore;
        this.sleep = sleep;
        this.mediator = mediator;
    }

    public async Task<LoginUserResponse> Handle(LoginUserCommand command, CancellationToken cancellationToken)
    {
        // Null bytes are removed before the name is used for throttling, lookup and events, so a
        // name padded with them counts as the same user.
        command.Username = command.Username.RemoveNullBytes();

        // The throttle is consulted before any credential check, so a rejected caller never
        // reaches the authenticators.
        var invalidLoginAction = await loginTracker.BeforeAttempt(command.Username, command.RemoteIpAddress, cancellationToken);
        if (invalidLoginAction == InvalidLoginAction.Reject)
        {
            throw new DomainException("You have had too many failed login attempts in a short period of time. Please try again later.");
        }

        // Authenticators run synchronously here; each one is bounded by its own timeout inside
        // GetLoginResult.
        var loginResult = GetLoginResult(command, cancellationToken);
        switch (loginResult)
        {
            case IFailureResult lastFailedResult:
                await HandleFailure(command, invalidLoginAction, cancellationToken);
                // A provider's own error text is shown when it has one; blank or whitespace text
                // falls back to the generic message.
                throw new DomainException(lastFailedResult.ErrorString.NullIfNullOrWhitespace() ?? "Invalid username or password.");

            case ISuccessResult<IUser> successResult:
                return await HandleSuccess(command, successResult, invalidLoginAction, cancellationToken);

            default:
                throw new InvalidOperationException($"Unexpected result type: {loginResult.GetType()}");
        }
    }

    async Task HandleFailure(LoginUserCommand command, InvalidLoginAction action, CancellationToken cancellationToken)
    {
        loginTracker.RecordFailure(command.Username, command.RemoteIpAddress);
        await mediator.Publish(new UserLoginFailedEvent(command.Username, command.RemoteIpAddress), cancellationToken);

        // Slow mode adds a one-second delay after each failure to make repeated guessing slower.
        if (action == InvalidLoginAction.Slow)
            await sleep.ForAsync(TimeSpan.FromSeconds(1), cancellationToken);
    }

    async Task<LoginUserResponse> HandleSuccess(LoginUserCommand command, ISuccessResult<IUser> successResult, InvalidLoginAction action, CancellationToken cancellationToken)
    {
        var user = successResult.Value;
        // Inactive users, service accounts and a null user get the same message as bad
        // credentials, and the same delay in slow mode, so the reply does not reveal which case
        // applied.
        if (user is null or { IsActive: false } or { IsService: true })
        {
            if (action == InvalidLoginAction.Slow)
                await sleep.ForAsync(TimeSpan.FromSeconds(1), cancellationToken);
            throw new DomainException("Invalid username or password.");
        }

        // Success is recorded before the remember-me check, so a login refused over remember-me
        // still counts as a successful sign-in.
        loginTracker.RecordSuccess(user.Id, user.Username, command.RemoteIpAddress, BuiltInAuthName);
        await mediator.Publish(new UserLoginSucceededEvent(user.Id, command.Username, command.RemoteIpAddress), cancellationToken);

        // If the administrator disables remember me after the user has logged in previously,
        // then we prevent a rememberMe cookie from being issued.
        if (!authenticationConfigurationStore.GetRememberMeEnabled() && command.RememberMe)
        {
            throw new DomainException("Cannot set 'Remember me', this option is disabled. Please check the Authentication settings.");
        }

        // Remember me gives the maximum session duration; otherwise the ordinary session timeout
        // applies.
        var maxTimeout = command.RememberMe ? authenticationConfigurationStore.GetMaximumSessionDuration() : authenticationConfigurationStore.GetSessionTimeout();

        return new LoginUserResponse(userResourceCreator.Create(user), maxTimeout, user.IdentificationToken);
    }

    // We want anything that supports forms auth to have a chance to auth the user
    // once one succeeds, stop processing and log them in...
    IResult GetLoginResult(LoginUserCommand command, CancellationToken cancellationToken)
    {
        IFailureResult? lastFailedResult = null;
        // Lower Priority values run first, and the first success wins.
        foreach (var authenticator in basicAuthenticators.OrderBy(a => a.Priority))
        {
            // Each authenticator gets one minute, linked to the caller's token, so one slow
            // provider cannot hold the login open indefinitely.
            using var authCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            authCancellation.CancelAfter(TimeSpan.FromMinutes(1));
            var authResult = authenticator.ValidateCredentials(command.Username, command.Password, authCancellation.Token);

            switch (authResult)
            {
                case ISuccessResult<IUser> SuccessResult:
                    return authResult;

                case IFailureResultFromDisabledExtension:
                    // If the extension is disabled, then just continue on as if it didn't exist.
                    // It is possible that the user has at some point migrated from an external authenticator to our own,
                    // and the external authenticator is mostly still in their configuration but shows as disabled.
                    continue;

                case IFailureResult FailureResult:
                    lastFailedResult = FailureResult;
                    continue;

                default:
                    throw new InvalidOperationException($"Unexpected result type: {authResult.GetType()}");
            }
        }

        // If we made it to the end with any failed result then return it.
        // Any other possibility means that none of the enabled authentication schemes support forms authentication and we shouldn't be let into the system
        if (lastFailedResult is not null)
            return lastFailedResult;

        // Reached only when every authenticator reported itself disabled, or when there are none
        // at all.
        throw new DomainException("No providers enabled that support forms authentication");
    }
}
