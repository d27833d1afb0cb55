using CalvaDor.MessageContracts.Features.Users;

namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// Throttles username and password sign-ins: consulted before the credentials are checked, and told
/// the outcome afterwards, so repeated failures from one address slow down and then are refused.
/// </summary>
public interface IInvalidLoginTracker
{
    /// <summary>
    /// Decides whether this attempt may go ahead, go ahead slowly, or is refused.
    /// </summary>
    Task<InvalidLoginAction> BeforeAttempt(string attemptedUsername, string ipAddress, CancellationToken cancellationToken);

    void RecordFailure(string attemptedUsername, string ipAddress);

    /// <summary>
    /// Records a sign-in that succeeded for the user, through the named authentication provider.
    /// </summary>
    void RecordSuccess(UserId userId, string username, string ipAddress, string authenticationProvider);
}
