/*
 * Periodically looks for enabled listening-style machines that have no Squid yet, asks for a
 * handshake with each one and stores the Squid it returns. The constructor attaches a Recurrent
 * aspect with a 30-second interval, which delivers RecurCommand messages to ReceiveAsync.
 * ReceiveAsync queries candidate machines in one document session and hands each one to
 * DiscoverSquid, which saves the result through that same session and reports success or failure
 * to the error collector. After the loop, distribution reconfiguration is requested whether or not
 * anything was found.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using CalvaDor.Communications.Recurrence;
using CalvaDor.Orchestration;
using Octopus.Shared.Communications.Integration;
using Pipefish;
using Pipefish.Core;
using Pipefish.Hosting;
using Pipefish.Messages.Timing;
using Pipefish.Transport.SecureTcp;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Util;
using Raven.Client;

namespace CalvaDor.Communications.Handshaking
{
    [WellKnownActor("Octopus.SquidFinder"), Description("Background Listening Tentacle Connector")]
    public class BackgroundPassiveTentacleSquidFinder : Actor, IReceiveAsync<RecurCommand>
    {
        private static readonly TimeSpan StoreCheckInterval = TimeSpan.FromSeconds(30);
        private readonly IDocumentStore store;
        private readonly IDistribution distribution;
        private readonly IHandshakeErrorCollector errorCollector;
        private readonly ShutdownToken shutdown;
        private readonly ILog log = Log.Octopus();

        public BackgroundPassiveTentacleSquidFinder(IDocumentStore store, IDistribution distribution, IHandshakeErrorCollector errorCollector, ShutdownToken shutdown)
        {
            this.store = store;
            this.distribution = distribution;
            this.errorCollector = errorCollector;
            this.shutdown = shutdown;

            // The aspect sets its first reminder when it is attached, and each RecurCommand it
            // lets through triggers ReceiveAsync below.
            RegisterAspect(new Recurrent(StoreCheckInterval));
        }

        public async Task ReceiveAsync(RecurCommand command)
        {
            var discovered = false;
            using (var session = store.SafeOpenSession())
            {
                // Only the Squid and IsDisabled filters run as an index query; after the first
                // ToList the CommunicationStyle check is done in memory on the loaded machines.
                var machines = session.Query<Machine, MachinesIndex>()
                    .Where(m => m.Squid == null && !m.IsDisabled)
                    .WaitForAges()
                    .ToList()
                    .Where(m => m.CommunicationStyle == CommunicationStyle.TentaclePassive)
                    .ToList();

                log.VerboseFormat("{0} active machines require SQUID discovery.", machines.Count);

                foreach (var machine in machines)
                {
                    // Returning here also skips the reconfiguration request at the end, so a run
                    // cut short by shutdown requests no reconfiguration.
                    if (shutdown.IsShutdownRequested)
                    {
                        return;
                    }

                    if (await DiscoverSquid(session, machine))
                    {
                        discovered = true;
                    }
                }
            }

            if (discovered)
            {
                log.Info("SQUIDs discovered; reconfiguration required.");
            }

            // Always request reconfiguration... no harm if reconfiguration is very quick and there is nothing to do.
            distribution.Reconfigure();
        }

        private async Task<bool> DiscoverSquid(IDocumentSession session, Machine machine)
        {
            try
            {
                log.VerboseFormat("Finding SQUID for {0}", machine.Name);
                // Waits up to two minutes for a PassiveTentacleHandshakeReply; the machine's
                // stored thumbprint goes into the request as ExpectedThumbprint.
                var reply = await RequestAsync<PassiveTentacleHandshakeReply>(
                    new ActorId("Dispatcher", Space.Name),
                    new PassiveTentacleHandshakeRequest(LoggerReference.Null(Space.Name), machine.Uri.Host, machine.Uri.Port, machine.Thumbprint),
                    TimeSpan.FromMinutes(2));

                machine.Squid = reply.Squid;

                // Each machine is saved as soon as its Squid arrives, so earlier successes in a
                // run are kept even if a later machine fails.
                session.SaveChanges();
                errorCollector.OnHandshakeSuccess(machine);
                return true;
            }
            catch (Raven.Abstractions.Exceptions.ConcurrencyException ex)
            {
                // A concurrent edit is only logged as a warning and is not reported to the error
                // collector; the method returns false and the loop goes on.
                log.WarnFormat(ex, "Concurrent modification while discovering SQUID for {0}", machine.Name);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and passed to the error collector, and the loop
                // continues with the next machine.
                log.ErrorFormat(ex, "Failed to discover SQUID for {0}", machine.Name);
                errorCollector.OnHandshakeError(machine, ex);
            }
            return false;
        }
    }
}
