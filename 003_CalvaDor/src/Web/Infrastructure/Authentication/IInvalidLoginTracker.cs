/*
 * Gives an action to take before a login attempt for a username and IP address, and records each
 * failure or success.
 */
namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IInvalidLoginTracker
    {
        InvalidLoginAction BeforeAttempt(string attemptedUsername, string ipAddress);
        void RecordFailure(string attemptedUsername, string ipAddress);
        void RecordSucess(string attemptedUsername, string ipAddress);
    }
}
