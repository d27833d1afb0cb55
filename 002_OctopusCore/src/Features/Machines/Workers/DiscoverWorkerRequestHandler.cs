/*
 * Probes a host to describe a worker that could be registered, without storing anything. It
 * settles the port, resolves an optional proxy into connection details, and builds a discovery
 * request bound to the current space partition. The access checker sees that request before the
 * endpoint is contacted. The discovered endpoint is then wrapped in a WorkerResource whose links
 * point to the discover route and the create template.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using NodaTime;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.Discovery;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Machines.Workers;

class DiscoverWorkerRequestHandler : IHandleRequest<DiscoverWorkerRequest, DiscoverWorkerResponse>
{
    /// <summary>
    /// The Lazy is only resolved inside CreateDiscoveryRequest, so the space partition is looked up
    /// when a discovery actually runs.
    /// </summary>
    readonly Lazy<ISpecificSpacePartition> spacePartition;
    readonly IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore;
    readonly IAccessChecker<WorkerDiscoveryRequest> accessChecker;
    readonly IEndpointDiscovery endpointDiscovery;
    /// <summary>
    /// These defaults apply only when the request carries no port.
    /// </summary>
    const int DefaultTentaclePort = 10933;
    const int DefaultSshPort = 22;

    public DiscoverWorkerRequestHandler(Lazy<ISpecificSpacePartition> spacePartition, IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore, IAccessChecker<WorkerDiscoveryRequest> accessChecker, IEndpointDiscovery endpointDiscovery)
    {
        this.spacePartition = spacePartition;
        this.proxyDocumentStore = proxyDocumentStore;
        this.accessChecker = accessChecker;
        this.endpointDiscovery = endpointDiscovery;
    }

    public async Task<DiscoverWorkerResponse> Handle(DiscoverWorkerRequest request, CancellationToken cancellationToken)
    {
        // An explicit port always wins. With no port, a Tentacle request gets 10933 and every
        // other endpoint type gets 22.
        var portVal = request.Port ?? (request.Type == DiscoverableEndpointType.Tentacle ? DefaultTentaclePort : DefaultSshPort);

        Proxy? proxy = null;
        ProxyDetails? proxyDetails = null;
        if (request.ProxyId is not null)
        {
            // A ProxyId that matches no stored proxy leaves both proxy and proxyDetails null, so
            // discovery goes ahead without a proxy and no error is raised.
            proxy = await proxyDocumentStore.GetOrNullAsync(request.ProxyId.Value, cancellationToken);
            // A proxy with no password passes null to ProxyDetails.
            proxyDetails = proxy == null ? null : new ProxyDetails(proxy.Host, proxy.Port, proxy.ProxyType, proxy.Username, proxy.Password?.Value);
        }

        var endpointDetails = new DiscoveryEndpointDetails(request.Host, portVal, request.Type, proxyDetails);

        var discoveryRequest = CreateDiscoveryRequest(endpointDetails);

        // This check runs before Discover, so it comes ahead of any contact with the target host.
        accessChecker.AssertCanCreate(discoveryRequest);

        // Discover receives both the plain details and the Proxy document itself.
        var endpointResource = await endpointDiscovery.Discover(discoveryRequest.EndpointDetails, proxy, cancellationToken);

        var routes = Route.Api.ForSpace(request.SpaceId).Workers;

        // The name is the host in upper case, for example "build-01" becomes "BUILD-01". The
        // resource is always reported as enabled and Healthy, whatever discovery returned.
        var discovered = new Octopus.Core.Resources.WorkerResource
        {
            Endpoint = endpointResource,
            IsDisabled = false,
            Name = request.Host.ToUpperInvariant(),
            HealthStatus = MachineModelHealthStatus.Healthy,
            StatusSummary = "The machine is ready to connect to the Octopus Deploy installation.",
            Links = CalvaDor.MessageContracts.LinkCollection.Self(UrlTemplate.Resolve(routes.Discover, new
                {
                    request.Host,
                    request.Port
                }))
                .Add("Create", UrlTemplate.Resolve(routes.Template, new { }))
        };

        return new DiscoverWorkerResponse(discovered);
    }

    protected  WorkerDiscoveryRequest CreateDiscoveryRequest(DiscoveryEndpointDetails endpointDetails)
    {
        // This is where the Lazy space partition is first resolved.
        return new WorkerDiscoveryRequest(endpointDetails, spacePartition.Value);
    }
}
