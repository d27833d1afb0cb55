/*
 * Hosts a secure TCP listener on the configured services port and admits a client only when its
 * certificate thumbprint belongs to an active Tentacle registered through ConfigureMachine. The
 * listener and its router are built once in the constructor from every route module, and Start and
 * Stop open and dispose it. The thumbprint set is shared between configuration calls and
 * certificate validation, all under one lock. On rejection, the document store is queried only to
 * log why the thumbprint was not trusted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Octopus.Platform.Deployment.Communications;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Pipefish.Transport;
using Pipefish.Transport.SecureTcp;
using Pipefish.Transport.SecureTcp.Messages;
using Pipefish.Transport.SecureTcp.MessageExchange.Server;
using Octopus.Platform.Documents.Model.Environments;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Octopus.Platform.Util;
using Raven.Client;

namespace CalvaDor.Communications.TcpServer
{
    public class TcpServerDistributionChannel : IDistributionChannel
    {
        /// <summary>
        /// Guards trustedTentacleThumbprints and serializes Start, Stop and certificate validation
        /// against one another.
        /// </summary>
        readonly object sync = new object();
        readonly ILog log;
        readonly SecureTcpServerDistributor distributor;
        readonly CertificateLookupCache certificateCache;
        readonly ITcpServerCommunicationsConfiguration serverConfiguration;
        readonly IEnumerable<IRouteModule> routes;
        readonly IDocumentStore store;
        readonly SecureTcpServer server;
        /// <summary>
        /// Thumbprints of configured active Tentacles; being a HashSet, a thumbprint shared by
        /// several machines is held once.
        /// </summary>
        readonly HashSet<string> trustedTentacleThumbprints = new HashSet<string>();

        public TcpServerDistributionChannel(
            ILog log,
            SecureTcpServerDistributor distributor,
            CertificateLookupCache certificateCache,
            ITcpServerCommunicationsConfiguration serverConfiguration,
            IEnumerable<IRouteModule> routes,
            IDocumentStore store)
        {
            this.log = log;
            this.distributor = distributor;
            this.certificateCache = certificateCache;
            this.serverConfiguration = serverConfiguration;
            this.routes = routes;
            this.store = store;

            // The route modules are enumerated once, here, so the router is fixed when the channel
            // is constructed.
            server = CreateServer();
        }

        public void ConfigureMachine(Machine machine)
        {
            // Only active Tentacles are registered; other styles leave both the distributor and
            // the trusted set unchanged.
            if (machine.CommunicationStyle == Octopus.Platform.Model.CommunicationStyle.TentacleActive)
            {
                distributor.AddEndpoint(machine.Squid, machine.Thumbprint);
                lock (sync)
                {
                    trustedTentacleThumbprints.Add(machine.Thumbprint);
                }
            }
        }

        public void RemoveMachine(Machine machine)
        {
            distributor.RemoveEndpoint(machine.Squid);
            lock (sync)
            {
                trustedTentacleThumbprints.Remove(machine.Thumbprint);
            }
        }

        public void Start()
        {
            lock (sync)
            {
                server.Start();
                log.Info("Distribution service listening on: " + serverConfiguration.ServicesPort);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                server.Dispose();
            }
        }

        private SecureTcpServer CreateServer()
        {
            var router = new Router();
            foreach (var route in routes)
            {
                route.AddRoutes(router);
            }

            // Listens on every local IPv4 address at ServicesPort.
            var endpoint = new IPEndPoint(IPAddress.Any, serverConfiguration.ServicesPort);
            var server = new SecureTcpServer(endpoint, certificateCache.Certificate, ValidateCertificate, router.BuildClientHandler());

            return server;
        }

        public bool TryGetConnectionStatus(Machine machine, out ConnectionStatus status)
        {
            if (machine == null) throw new ArgumentNullException("machine");
            return distributor.TryGetConnectionStatus(machine.Squid, out status);
        }

        AuthorizationResult ValidateCertificate(EndPoint e, X509Certificate2 c)
        {
            // The whole check, including the database query below, runs under the lock, so a slow
            // query also delays machine configuration and other validations.
            lock (sync)
            {
                // Fast path: a thumbprint already in the set is accepted without touching the
                // store.
                if (trustedTentacleThumbprints.Contains(c.Thumbprint))
                {
                    return AuthorizationResult.Authorized;
                }

                // Everything from here only chooses what to log; the result is a failure in every
                // branch.
                using (var session = store.SafeOpenSession())
                {
                    var machinesWithThumbprint = session.Query<Machine, Octopus.Platform.Documents.Persistence.Indexes.MachinesIndex>()
                        .Where(m => m.Thumbprint == c.Thumbprint)
                        .ToList();

                    if (machinesWithThumbprint.Count > 0)
                    {
                        var machinesText = machinesWithThumbprint.Select(m => m.Name + " (" + m.Id + (m.IsDisabled ? " - disabled" : "") + ")").ReadableJoin("and");

                        // If every matching machine is disabled, the rejection is logged at Info.
                        // If at least one is enabled but its thumbprint is not trusted, for
                        // example because it is not an active Tentacle, it is logged as a warning.
                        if (machinesWithThumbprint.All(m => m.IsDisabled))
                        {

                            log.InfoFormat("Rejecting connection: the client at {0} provided a certificate with thumbprint {1}, which is associated only with disabled machines {2}", e, c.Thumbprint, machinesText);
                        }
                        else
                        {
                            log.WarnFormat("Rejecting connection: the client at {0} provided a certificate with thumbprint {1}, which is associated with {2}, but not configured for distribution", e, c.Thumbprint, machinesText);
                        }
                    }
                    else
                    {
                        // When no machine matches, the log lists the trusted thumbprints, or
                        // "none" when the set is empty.
                        log.WarnFormat("Rejecting connection: the client at {0} provided a certificate with thumbprint {1}, while the server trusts {2} for polling endpoints.", e, c.Thumbprint, trustedTentacleThumbprints.DefaultIfEmpty("none").ReadableJoin("and"));
                    }
                }

                // The client receives the same message whichever branch did the logging.
                var message = string.Format(
                    "The tentacle provided a certificate with thumbprint: {0}; this is not associated with any machine configured on the CalvaDor. Add or update a machine via the Octopus Web Portal and try again.",
                    c.Thumbprint);
                return AuthorizationResult.Failed(message);
            }
        }
    }
}
