/*
 * Assigns a SQUID to listening (passive) tentacle machines that lack one. It asks the Dispatcher
 * actor to handshake using the machine's host, port and thumbprint, then saves the returned value
 * on the machine document. A lookup starts either from a PassiveTentacleSquidRequiredEvent for one
 * machine or from the recurring RecurCommand, which sweeps the store on a ten-second interval.
 * Both paths use DiscoverSquid, which reports each outcome to the handshake error collector and
 * returns a flag instead of throwing. After each sweep, the distribution is told to reconfigure.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CalvaDor.Communications.Recurrence;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Model;
using CalvaDor.Communications.Handshaking;
using Pipefish;
using Pipefish.Core;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using CalvaDor.Orchestration;
using Octopus.Shared.Communications.Integration;
using Raven.Client;
using Raven.Client.Linq;
using Octopus.Platform.Deployment.Logging;

namespace CalvaDor.Communications.Handshaking
{
    [WellKnownActor("Octopus.SquidFinder")]
    [Description("New Listening Tentacle Connector")]
    public class PassiveTentacleSquidFinder :
        Actor,
        IReceiveAsync<PassiveTentacleSquidRequiredEvent>,
        IReceiveAsync<RecurCommand>

    {
        private readonly ILog log = Log.Octopus();
        private readonly IDocumentStore store;
        private readonly IDistribution distribution;
        private readonly IHandshakeErrorCollector errorCollector;
        private readonly ShutdownToken shutdown;
        private static readonly TimeSpan StoreCheckInterval = TimeSpan.FromSeconds(10); // store is checked on schedule if there are no events

        public PassiveTentacleSquidFinder(IDocumentStore store, IDistribution distribution, IHandshakeErrorCollector errorCollector, ShutdownToken shutdown)
        {
            this.store = store;
            this.distribution = distribution;
            this.errorCollector = errorCollector;
            this.shutdown = shutdown;

            //has to be called after we are fully initialized
            RegisterAspect(new Recurrent(StoreCheckInterval));
        }

        //if a listening machine announces itself in the listening tentacle finder, we should do a SQUID lookup
        public async Task ReceiveAsync(PassiveTentacleSquidRequiredEvent message)
        {
            using (var session = store.SafeOpenSession())
            {
                // Loading the machine sits outside DiscoverSquid's try block, so an exception here
                // leaves this handler instead of reaching the error collector.
                var machine = session.LoadRequired<Machine>(message.MachineId);
                await DiscoverSquid(session, machine);
            }
        }

        public async Task ReceiveAsync(RecurCommand command)
        {
            var newSquid = false;
            using (var session = store.SafeOpenSession())
            {
                // The index query filters only on a missing SQUID and enabled state; the
                // communication-style filter runs in memory after the first ToList, so every
                // enabled machine without a SQUID is loaded before non-passive ones are dropped.
                var machines = session.Query<Machine, MachinesIndex>()
                    .Where(m => m.Squid == null && !m.IsDisabled)
                    .ToList()
                    .Where(m => m.CommunicationStyle == CommunicationStyle.TentaclePassive)
                    .ToList();
                foreach (var machine in machines)
                {
                    // Checked before each handshake because one request can wait up to two
                    // minutes; returning here also skips the reconfigure call.
                    if (shutdown.IsShutdownRequested) return;
                    if (await DiscoverSquid(session, machine)) newSquid = true;
                }
            }

            if (newSquid)
            {
                Log.Octopus().Info("SQUIDs discovered; reconfiguration required.");
            }
            // Reconfigure runs after every completed sweep, whether or not a SQUID was found;
            // newSquid only decides whether the info message is written.
            distribution.Reconfigure();
        }

        private async Task<bool> DiscoverSquid(IDocumentSession session, Machine machine)
        {
            try
            {
                log.VerboseFormat("Finding SQUID for {0}", machine.Name);
                // The request goes to the Dispatcher actor in the same space with a null logger
                // reference, and the two-minute timeout is passed to RequestAsync.
                var reply = await RequestAsync<PassiveTentacleHandshakeReply>(new ActorId("Dispatcher", Space.Name),
                    new PassiveTentacleHandshakeRequest(LoggerReference.Null(Space.Name),
                        machine.Uri.Host,
                        machine.Uri.Port,
                        machine.Thumbprint),
                    TimeSpan.FromMinutes(2));

                machine.Squid = reply.Squid;
                // Saving per machine keeps SQUIDs found earlier in a sweep even if a later machine
                // fails.
                session.SaveChanges();
                errorCollector.OnHandshakeSuccess(machine);
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including a failed save, is logged and passed to the error
                // collector; false tells the sweep this machine produced no SQUID.
                log.ErrorFormat(ex, "Failed to discover SQUID for {0}", machine.Name);
                errorCollector.OnHandshakeError(machine, ex);
                return false;
            }
        }
    }
}
