/*
 * Wraps the token sent to register an instance; only subclasses can replace it.
 */
namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class RegisterInstanceRequest
    {
        public RegisterInstanceRequest(string token)
        {
            Token = token;
        }

        public string Token { get; protected set; }
    }
}
