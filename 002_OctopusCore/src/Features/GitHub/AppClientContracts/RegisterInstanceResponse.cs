/*
 * Holds the client id returned from instance registration; only subclasses can change it.
 */
namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class RegisterInstanceResponse
    {
        public RegisterInstanceResponse(string clientId)
        {
            ClientId = clientId;
        }

        public string ClientId { get; protected set; }
    }
}
