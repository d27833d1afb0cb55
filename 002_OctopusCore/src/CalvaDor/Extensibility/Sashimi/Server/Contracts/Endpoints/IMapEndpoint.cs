using Octopus.Core.Resources.Endpoints;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

/// <summary>
/// Turns an endpoint into its API resource and a resource (with the endpoint it replaces, if any)
/// into an endpoint.
/// </summary>
public interface IMapEndpoint
{
    ValueTask<EndpointResource> MapToResource(Endpoint model, CancellationToken cancellationToken);

    ValueTask<Endpoint> CreateModel(EndpointResource resource, Endpoint existing, CancellationToken cancellationToken);
}
