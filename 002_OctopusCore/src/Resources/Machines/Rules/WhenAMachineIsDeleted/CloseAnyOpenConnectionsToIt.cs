/*
 * Disconnects the Halibut connection to a machine's tentacle when a deployment target or worker
 * deleted event is handled. Both public handlers reduce to one private method that takes the space
 * id and the machine resource. Machines without a tentacle endpoint are skipped. For listening
 * tentacles, an optional proxy is loaded from the machine's space and included in the endpoint,
 * while polling tentacles get none. The endpoint is then passed to DisconnectAsync.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Halibut;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Machines.Events;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace Octopus.Core.Resources.Machines.Rules.WhenAMachineIsDeleted
{
    public class CloseAnyOpenConnectionsToIt : IEventuallyHandleEventOnEveryNode<DeploymentTargetDeletedEvent>,
        IEventuallyHandleEventOnEveryNode<WorkerDeletedEvent>
    {
        readonly IHalibutRuntime halibutRuntime;
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly ILogger logger;

        public CloseAnyOpenConnectionsToIt(IHalibutRuntime halibutRuntime,
            ISpaceContextSwitcher spaceContextSwitcher,
            ILogger logger)
        {
            this.halibutRuntime = halibutRuntime;
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.logger = logger;
        }

        public async Task Handle(DeploymentTargetDeletedEvent e, CancellationToken cancellationToken)
        {
            await Handle(e.Machine.SpaceId, e.Machine, cancellationToken);
        }

        public async Task Handle(WorkerDeletedEvent e, CancellationToken cancellationToken)
        {
            await Handle(e.Worker.SpaceId, e.Worker, cancellationToken);
        }

        async Task Handle(SpaceId spaceId, CalvaDor.MessageContracts.Features.Machines.MachineBasedResource machine, CancellationToken cancellationToken)
        {
            // The null-conditional means a null machine returns early here too, as does any
            // endpoint that is not a tentacle endpoint.
            if (machine?.Endpoint is not ITentacleEndpointResource tentacleEndpoint)
                return;

            Proxy? proxy = null;
            string? endpointUri = null;

            switch (tentacleEndpoint)
            {
                // Only listening endpoints expose a ProxyId, so the proxy lookup happens just in
                // this branch.
                case IListeningTentacleEndpointResource listeningTentacleEndpoint:
                    proxy = await LoadProxy(spaceId, listeningTentacleEndpoint, cancellationToken);
                    endpointUri = listeningTentacleEndpoint.Uri;
                    break;
                case IPollingTentacleEndpointResource pollingTentacleEndpointResource:
                    endpointUri = pollingTentacleEndpointResource.Uri;
                    break;
            }

            // The endpoint is built from the URI, the thumbprint, any proxy details and the
            // runtime's own timeouts and limits, and is then given to DisconnectAsync.
            var endpoint = new ServiceEndPoint(new Uri(endpointUri),
                tentacleEndpoint.Thumbprint,
                proxy?.ToProxyDetails(),
                halibutRuntime.TimeoutsAndLimits);
            // A failure is logged as a warning and then rethrown, so whoever handles the event
            // still sees the error.
            try
            {
                await halibutRuntime.DisconnectAsync(endpoint, cancellationToken);
            }
            catch (Exception e)
            {
                logger.Warning(e, "Could not disconnect tentacle.");
                throw;
            }
        }

        async Task<Proxy?> LoadProxy(SpaceId spaceId, IListeningTentacleEndpointResource endpoint, CancellationToken cancellationToken)
        {
            // Without a proxy id there is no lookup, and the endpoint gets no proxy details.
            if (endpoint.ProxyId is null)
                return null;

            // The proxy store is resolved inside the machine's space. A null from GetOrNullAsync
            // comes back as no proxy.
            return await spaceContextSwitcher.PerformInSpaceContext<IDocumentStore<Proxy, string>, Proxy>(spaceId, async (proxies, ct) => await proxies.GetOrNullAsync(endpoint.ProxyId!, ct), cancellationToken);
        }
    }
}
