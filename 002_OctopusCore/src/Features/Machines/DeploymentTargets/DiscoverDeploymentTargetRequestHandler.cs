/*
 * Handles a request to probe a host for a Tentacle or SSH endpoint. It fills in a default port
 * and, when a proxy id is given, loads that proxy. Before any network call it asserts that the
 * caller may create the discovery request. It then returns an unsaved machine resource built from
 * the discovered endpoint, with links for the discover and create routes.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.Discovery;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    internal class DiscoverDeploymentTargetRequestHandler : IHandleRequest<DiscoverDeploymentTargetRequest, DiscoverDeploymentTargetResponse>
    {
        private const int DefaultTentaclePort = 10933;
        private const int DefaultSshPort = 22;
        private readonly IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore;
        private readonly IAccessChecker<DeploymentTargetDiscoveryRequest> accessChecker;
        private readonly Lazy<ISpecificSpacePartition> spacePartition;
        private readonly IEndpointDiscovery endpointDiscovery;

        public DiscoverDeploymentTargetRequestHandler(IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore,
            IAccessChecker<DeploymentTargetDiscoveryRequest> accessChecker,
            Lazy<ISpecificSpacePartition> spacePartition,
            IEndpointDiscovery endpointDiscovery)
        {
            this.proxyDocumentStore = proxyDocumentStore;
            this.accessChecker = accessChecker;
            this.spacePartition = spacePartition;
            this.endpointDiscovery = endpointDiscovery;
        }

        public async Task<DiscoverDeploymentTargetResponse> Handle(DiscoverDeploymentTargetRequest request, CancellationToken cancellationToken)
        {
            // An explicit port wins. Otherwise Tentacle gets 10933 and every other type gets 22,
            // so an SSH request without a port probes port 22.
            var portVal = request.Port ?? (request.Type == Resources.DiscoverableEndpointType.Tentacle ? DefaultTentaclePort : DefaultSshPort);

            Proxy? proxy = null;
            Halibut.ProxyDetails? proxyDetails = null;
            if (request.ProxyId != null)
            {
                proxy = await proxyDocumentStore.GetOrNullAsync(request.ProxyId.Value, cancellationToken);
                // If the proxy id is not found, proxy and proxyDetails both stay null, and
                // discovery goes ahead without a proxy.
                proxyDetails = proxy == null ? null : new Halibut.ProxyDetails(proxy.Host, proxy.Port, proxy.ProxyType, proxy.Username, proxy.Password?.Value);
            }

            var discoveryRequest = CreateDiscoveryRequest(new DiscoveryEndpointDetails(request.Host, portVal, request.Type, proxyDetails));
            // The access check runs before discovery, so a caller without permission never
            // triggers a connection to the host.
            accessChecker.AssertCanCreate(discoveryRequest);

            var machineResource = await endpointDiscovery.Discover(discoveryRequest.EndpointDetails, proxy, cancellationToken);

            var machineRoutes = Route.Api.ForSpace(request.SpaceId).Machines;

            MachineBasedResource resource = new()
            {
                Endpoint = machineResource,
                IsDisabled = false,
                Name = request.Host.ToUpperInvariant(),
                HealthStatus = MachineModelHealthStatus.HasNotBeenAssessed,
                StatusSummary = "The machine is ready to connect to the Octopus Deploy installation.",
                Links = LinkCollection.Self(UrlTemplate.Resolve(machineRoutes.Discover, new {host = request.Host, port = request.Port}))
                    .Add("Create", UrlTemplate.Resolve(machineRoutes.Template, new { }))
            };
            return new DiscoverDeploymentTargetResponse(resource);

        }

        /// <summary>
        /// The Lazy space partition is resolved here, on the first discovery request, not when the
        /// handler is constructed.
        /// </summary>
        protected DeploymentTargetDiscoveryRequest CreateDiscoveryRequest(DiscoveryEndpointDetails endpointDetails) =>
            new DeploymentTargetDiscoveryRequest(endpointDetails, spacePartition.Value);
    }
}
