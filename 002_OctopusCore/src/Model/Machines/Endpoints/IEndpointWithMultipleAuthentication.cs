/*
 * Implemented by endpoints that report their authentication type as a string.
 */
namespace Octopus.Core.Model.Machines.Endpoints
{
    public interface IEndpointWithMultipleAuthentication
    {
        string AuthenticationType { get; }
    }
}
