/*
 * Turns a server endpoint into an ExecutionsEndpoint in two steps, first into the contract DTO and
 * then from that DTO. The IEndpointService overload first builds the EndpointMappingData from the
 * endpoint and the service.
 */
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Model.Machines;
using Endpoint = CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.Endpoint;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromEndpointToExecutionsEndpoint
{
    public static ExecutionsEndpoint Map(Endpoint endpoint, EndpointMappingData endpointMappingData)
        => MapFromEndpointDtoToExecutionsEndpoint.Map(
            MapFromEndpointToEndpointDto.Map(endpoint, endpointMappingData)
        );

    public static ExecutionsEndpoint Map(Endpoint endpoint, IEndpointService endpointService)
    {
        var mappingData = EndpointMappingData.CreateFrom(endpoint, endpointService);
        return Map(endpoint, mappingData);
    }
}
