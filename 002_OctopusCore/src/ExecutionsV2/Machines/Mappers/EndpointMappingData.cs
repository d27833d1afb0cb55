/*
 * Collects endpoint details into one immutable record for mapping. CreateFrom asks the endpoint
 * service for each value in turn and passes the results straight into the constructor.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers
{
    public record EndpointMappingData(
        IReadOnlyCollection<string> AccountIds,
        DeploymentActionContainer DeploymentActionContainer,
        string DefaultWorkerPoolId,
        string ProxyId,
        string Thumbprint,
        bool HasExpandableCertificate,
        bool RunsOnWorker)
    {
        public static EndpointMappingData CreateFrom(Endpoint endpoint, IEndpointService endpointService)
        {
            // The booleans returned by these TryGet calls are discarded, so when a lookup fails
            // the record gets whatever value the service left in the out variable.
            endpointService.TryGetAccountIds(endpoint, out var accountIds);
            endpointService.TryGetHealthCheckContainer(endpoint, out var healthCheckContainer);
            endpointService.TryGetDefaultWorkerPoolId(endpoint, out var defaultWorkerPoolId);
            endpointService.TryGetProxyId(endpoint, out var proxyId);
            endpointService.TryGetThumbprint(endpoint, out var thumbprint);

            // The health check container fills the DeploymentActionContainer position, and the two
            // flags are read directly from the service rather than through TryGet calls.
            return new EndpointMappingData(
                accountIds,
                healthCheckContainer,
                defaultWorkerPoolId,
                proxyId,
                thumbprint,
                endpointService.HasExpandableCertificate(endpoint),
                endpointService.RunsOnWorker(endpoint)
            );
        }
    }
}
