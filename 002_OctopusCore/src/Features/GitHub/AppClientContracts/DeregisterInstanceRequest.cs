/*
 * Wraps the token sent to deregister an instance; only subclasses can replace it.
 */
namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class DeregisterInstanceRequest
    {
        public DeregisterInstanceRequest(string token)
        {
            Token = token;
        }

        public string Token { get; protected set; }
    }
}
