using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources.Endpoints;
using SashimiEndpoint = CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.Endpoint;

namespace Octopus.Core.Features.Machines.Endpoints
{
    /// <summary>
    /// Type checks shared by the endpoint mappers: each mapper handles one endpoint type, and a
    /// resource or stored endpoint of another type is refused rather than mapped.
    /// </summary>
    public static class MapEndpointHelper
    {
        public static TResource CastEndpointResource<TResource>(this EndpointResource resource) where TResource : EndpointResource
        {
            return resource as TResource
                   ?? throw new DomainException($"Expected an endpoint of type {typeof(TResource).Name}, but received {resource?.GetType().Name ?? "nothing"}.");
        }

        public static TEndpoint CastEndpoint<TEndpoint>(this SashimiEndpoint endpoint) where TEndpoint : SashimiEndpoint
        {
            return endpoint as TEndpoint
                   ?? throw new DomainException($"Expected an existing endpoint of type {typeof(TEndpoint).Name}, but found {endpoint?.GetType().Name ?? "nothing"}.");
        }

        public static void AssertEndpointIsCorrectType<TEndpoint>(this SashimiEndpoint endpoint) where TEndpoint : SashimiEndpoint
        {
            CastEndpoint<TEndpoint>(endpoint);
        }
    }
}
