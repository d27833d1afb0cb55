/*
 * Endpoint resource that exposes its authentication type as a read-only string.
 */
namespace Octopus.Core.Resources.Endpoints
{
    public interface IEndpointWithMultipleAuthenticationResource
    {
        string AuthenticationType { get; }
    }
}
