/*
 * Ways a user can sign in: Windows, username and password, or API key.
 */
namespace Octopus.Core.Model.Security
{
    public enum AuthenticationMode
    {
        Windows,
        UsernamePassword,
        ApiKey
    }
}
