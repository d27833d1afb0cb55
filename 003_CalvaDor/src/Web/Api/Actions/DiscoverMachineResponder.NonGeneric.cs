/*
 * Answers a discovery request for one host. It reads host, port, endpoint type and an optional
 * proxy id from the query string, then resolves the port and the proxy settings. It runs Tentacle
 * or SSH discovery and returns an unsaved machine resource built from the discovered endpoint. A
 * blank host gets a 400 before any discovery runs, and controlled failures from discovery also
 * become 400 responses carrying their message.
 */
using System.Diagnostics.CodeAnalysis;
using Halibut;
using Nancy;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Api.Actions.MachineDiscovery;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared;

namespace CalvaDor.Web.Api.Actions
{
    /// <summary>
    /// A <see cref="Responder"/> class responsible for discovering a machine at a given endpoint.
    /// </summary>
    public class DiscoverMachineResponder : CustomActionResponder<DiscoverMachineResponder>
    {
        const int DefaultTentaclePort = 10933;
        const int DefaultSshPort = 22;

        /// <summary>
        /// Passed to TentacleDiscovery, which needs it; SSH discovery is created without it.
        /// </summary>
        readonly HalibutRuntime halibut;
        /// <summary>
        /// Used only to load the proxy record named by proxyId.
        /// </summary>
        readonly IRelationalTransaction transaction;

        public DiscoverMachineResponder(IRelationalTransaction transaction, HalibutRuntime halibut)
        {
            this.halibut = halibut;
            this.transaction = transaction;
        }

        protected override Response Execute()
        {
            var name = QueryString("host");
            if (string.IsNullOrWhiteSpace(name))
                return ErrorResponse.BadRequest("The hostname of the machine to discover must be supplied as URI parameter named 'host'");

            // A missing port stays null here; effectivePort below fills it in.
            var port = QueryString<int?>("port");
            var discoverableEndpointType = QueryString<DiscoverableEndpointType>("type");

            var proxyId = QueryString<string>("proxyId");
            // Without a port, Tentacle uses 10933 and any other type 22.
            var effectivePort = port ?? (discoverableEndpointType == DiscoverableEndpointType.Tentacle ? DefaultTentaclePort : DefaultSshPort);
            try
            {
                ProxyDetails proxyDetails = null;

                if (!string.IsNullOrWhiteSpace(proxyId))
                {
                    // An unknown proxy id is not an error; discovery then runs without a proxy.
                    var proxy = transaction.Load<Proxy>(proxyId);
                    // The proxy's host, port, type and credentials are copied into ProxyDetails.
                    // Only Tentacle discovery receives them, because the SSH branch of Discover
                    // takes no proxy.
                    proxyDetails = proxy == null ? null : new ProxyDetails(proxy.Host, proxy.Port, proxy.ProxyType, proxy.Username, proxy.Password);
                }

                // Discovery always receives a concrete port, because effectivePort is passed
                // rather than the raw query value.
                var endpoint = Discover(name, effectivePort, discoverableEndpointType, proxyDetails);

                // The resource is returned without being stored. It is marked enabled with health
                // Unknown, and its name is upper-cased, so "web01" becomes "WEB01".
                var resource = new MachineResource {
                    Endpoint = endpoint.Endpoint,
                    IsDisabled = false,
                    Name = name.ToUpperInvariant(),
                    HealthStatus = MachineModelHealthStatus.Unknown,
                    StatusSummary = "The machine is ready to connect to the Octopus Deploy installation."
                };
                // The self link keeps the port as given, which may be null, not the effective
                // port.
                resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Machines.Discover, new { host = name, port }))
                    .Add("Create", UrlTemplate.Resolve(WebRoutes.Api.Machines.Template, new { }));

                return Response.AsOctopusJson(resource);
            }
            catch (ControlledFailureException ex)
            {
                // Only ControlledFailureException is turned into a response; any other exception
                // leaves Execute unhandled.
                return ErrorResponse.FromMessage(HttpStatusCode.BadRequest, ex.Message);
            }
        }

        /// <summary>
        /// Picks the discovery class by endpoint type and returns its details. A type other than
        /// Tentacle or Ssh throws ArgumentOutOfRangeException, which the catch in Execute does not
        /// turn into a response.
        /// </summary>
        DiscoveryDetails Discover(string host, int port, DiscoverableEndpointType? discoverableEndpointType, ProxyDetails proxyDetails)
        {
            // With no type given, port 22 is taken as SSH and every other port as Tentacle.
            var endpointType = discoverableEndpointType ?? (port == DefaultSshPort ? DiscoverableEndpointType.Ssh : DiscoverableEndpointType.Tentacle);

            switch (endpointType)
            {
                case DiscoverableEndpointType.Tentacle:
                    return new TentacleDiscovery(halibut).Discover(host, port, proxyDetails);
                case DiscoverableEndpointType.Ssh:
                    return new SshEndpointDiscovery().Discover(host, port);
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(discoverableEndpointType));
            }
        }
    }
}
