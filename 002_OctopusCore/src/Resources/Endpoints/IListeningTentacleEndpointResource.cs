/*
 * A Tentacle endpoint that adds an optional proxy id.
 */
namespace Octopus.Core.Resources.Endpoints
{
    public interface IListeningTentacleEndpointResource : ITentacleEndpointResource
    {
        string? ProxyId { get; set; }
    }
}
