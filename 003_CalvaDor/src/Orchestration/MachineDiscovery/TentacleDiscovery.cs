/*
 * Probes a listening agent over HTTPS at the given host and port, with an optional proxy, to learn
 * its certificate thumbprint. On success it returns an endpoint resource holding that thumbprint
 * and the base URI. Any failure is logged and surfaced as a ControlledFailureException.
 */
using Halibut;
using Octopus.Core.Resources.Endpoints;
using Octopus.Shared;
using Serilog;

namespace CalvaDor.Orchestration.MachineDiscovery
{
    class TentacleDiscovery
    {
        readonly ILogger logger;
        readonly IHalibutRuntime halibut;

        public TentacleDiscovery(ILogger logger, IHalibutRuntime halibut)
        {
            this.logger = logger;
            this.halibut = halibut;
        }

        public async Task<DiscoveryDetails<ListeningTentacleEndpointResource>> Discover(string host, int port, ProxyDetails? proxy, CancellationToken cancellationToken)
        {
            var baseUri = $"https://{host}:{port}";
            logger.Verbose("Discovering tentacle at {BaseUri}", baseUri);

            // No remote thumbprint is supplied here; it is read from the endpoint returned by
            // discovery.
            var endpoint = new ServiceEndPoint(new Uri(baseUri), null, proxy, halibut.TimeoutsAndLimits);

            try
            {
                var inner = await DiscoverServiceEndPoint(endpoint, cancellationToken);
                var resource = new ListeningTentacleEndpointResource
                {
                    Thumbprint = inner.RemoteThumbprint,
                    Uri = baseUri
                };

                return new DiscoveryDetails<ListeningTentacleEndpointResource>(resource);
            }
            catch (Exception ex)
            {
                logger.Information(ex, "Failed to establish communication with {Host} on port {Port}", host, port);
                throw new ControlledFailureException($"Failed to establish communication with {host} on port {port}");
            }
        }

        async Task<ServiceEndPoint> DiscoverServiceEndPoint(ServiceEndPoint endpoint, CancellationToken cancellationToken)
        {
            return await halibut.DiscoverAsync(endpoint, cancellationToken);
        }
    }
}
