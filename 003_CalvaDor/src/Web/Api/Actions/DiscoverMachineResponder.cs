/*
 * Exposes an HTTP action that probes a host for a Tentacle or SSH endpoint and returns it as a
 * MachineResource that has not been saved. ExecuteRegistered checks the MachineCreate permission
 * and reads the query parameters. It loads an optional proxy in a relational transaction, then
 * passes everything to Discover, which picks TentacleDiscovery or SshEndpointDiscovery. Subclasses
 * supply only the links for the resource through GetLinks. A ControlledFailureException becomes a
 * 400 response carrying its message; any other exception passes out of the action.
 */
using System;
using Halibut;
using Nancy;
using Nevermore;
using Newtonsoft.Json;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Web.Api.Actions.MachineDiscovery;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared;

namespace CalvaDor.Web.Api.Actions
{
    /// <summary>
    /// The self-referencing constraint gives each subclass its own closed generic type, so each one
    /// gets its own set of the static response registrations below.
    /// </summary>
    public abstract class DiscoverMachineResponder<TDiscoverResponder> : CustomActionResponder<TDiscoverResponder> where TDiscoverResponder : DiscoverMachineResponder<TDiscoverResponder>
    {
        const int DefaultTentaclePort = 10933;
        const int DefaultSshPort = 22;

        /// <summary>
        /// The registrations are static, so they are created once for each closed
        /// TDiscoverResponder type when that type is first used.
        /// </summary>
        static readonly OctopusJsonRegistration<MachineResource> resultRegistration = Responder<CustomActionResponseDescriptor<TDiscoverResponder>>.RegisterReturnedResponse<MachineResource>(HttpStatusCode.OK);
        static readonly BadRequestRegistration hostEmptyRegistration = Responder<CustomActionResponseDescriptor<TDiscoverResponder>>.RegisterBadRequest("The hostname of the machine to discover must be supplied as URI parameter named 'host'.");
        static readonly BadRequestRegistration controlledFailureRegistration = Responder<CustomActionResponseDescriptor<TDiscoverResponder>>.RegisterBadRequest("There was a controlled failure.");

        readonly HalibutRuntime halibut;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;
        readonly IOctopusRelationalStore relationalStore;

        public DiscoverMachineResponder(IOctopusRelationalStore relationalStore, HalibutRuntime halibut, ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.halibut = halibut;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
            this.relationalStore = relationalStore;
        }

        /// <summary>
        /// The action-level gate admits unauthenticated callers, so the MachineCreate check at the
        /// start of ExecuteRegistered is what actually limits access.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.Unauthenticated;
        /// <summary>
        /// Receives the raw port query value, which may be null, and not the default port worked
        /// out in ExecuteRegistered.
        /// </summary>
        protected abstract LinkCollection GetLinks(string host, int? port);

        protected override IResponseProvider ExecuteRegistered()
        {
            // Runs before the transaction opens or any query parameter is read, and checks
            // MachineCreate against wildcard environment, project group, project and tenant
            // scopes.
            singlePartitionPrincipal.VerifyAuthorizedFor(Permission.MachineCreate, new[] { "environments-*", "projectgroups-*", "projects-*", "tenants-*" });

            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "DiscoverMachineResponder.ExecuteRegistered"))
            {
                var host = QueryString("host");
                if (string.IsNullOrWhiteSpace(host))
                    return hostEmptyRegistration.Response();

                // Missing values fall back to defaults here: no port, type Tentacle, no proxy.
                var port = QueryString<int?>("port", default(int?));
                var type = QueryString<DiscoverableEndpointType>("type", DiscoverableEndpointType.Tentacle);
                var proxyId = QueryString<string>("proxyId", null);
                // An explicit port always wins. Without one, type Tentacle yields 10933 and any
                // other type yields 22.
                var tentaclePort = port ?? (type == DiscoverableEndpointType.Tentacle ? DefaultTentaclePort : DefaultSshPort);

                try
                {
                    ProxyDetails proxy = null;

                    // A proxyId that loads nothing leaves proxy null, so discovery then runs
                    // directly, exactly as if no proxyId had been given.
                    if(!string.IsNullOrWhiteSpace(proxyId))
                    {
                        var loadedProxy = transaction.Load<Proxy>(proxyId);

                        proxy = loadedProxy == null ? 
                            null :
                            new ProxyDetails(
                                loadedProxy.Host,
                                loadedProxy.Port,
                                loadedProxy.ProxyType,
                                loadedProxy.Username, 
                                loadedProxy.Password);
                    }
                    
                    var details = Discover(host, tentaclePort, type, proxy);

                    var result = new MachineResource
                    {
                        Endpoint = details.Endpoint,
                        IsDisabled = false,
                        Name = host.ToUpperInvariant(),
                        HealthStatus = MachineModelHealthStatus.Healthy,
                        StatusSummary = "The machine is ready to connect to the Octopus Deploy installation.",
                        Links = GetLinks(host, port)
                    };

                    return resultRegistration.ReturnOctopusJson(this, result);
                }
                catch (ControlledFailureException e)
                {
                    return controlledFailureRegistration.Response(e.Message);
                }
            }
        }

        DiscoveryDetails Discover(string host, int port, DiscoverableEndpointType? discoverableEndpointType, ProxyDetails proxyDetails)
        {
            // A null type is inferred from the port: 22 selects SshListening and any other port
            // selects Tentacle.
            discoverableEndpointType = discoverableEndpointType ?? (port == DefaultSshPort ? DiscoverableEndpointType.SshListening : DiscoverableEndpointType.Tentacle);

            switch (discoverableEndpointType)
            {
                case DiscoverableEndpointType.Tentacle:
                case DiscoverableEndpointType.TentaclePassive:
                    return new TentacleDiscovery(halibut).Discover(host, port, proxyDetails);
                case DiscoverableEndpointType.SshListening:
                    // The SSH probe receives no proxy details, so a supplied proxy only affects
                    // Tentacle discovery.
                    return new SshEndpointDiscovery().Discover(host, port);
                default:
                    throw new ArgumentOutOfRangeException(nameof(discoverableEndpointType));
            }
        }
    }
}
