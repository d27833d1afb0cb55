/*
 * Declares a username and password check that returns whether authentication succeeded.
 */
namespace Octopus.Portal.Application.Authentication
{
    public interface IAuthenticator
    {
        bool Authenticate(string username, string password);
    }
}
