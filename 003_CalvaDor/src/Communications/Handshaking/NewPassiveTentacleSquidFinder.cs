/*
 * Runs one Squid discovery for a single machine named by a PassiveTentacleSquidRequiredEvent.
 * NewPassiveTentacleSquidFinder is a transient actor created by that event. ReceiveAsync loads the
 * machine by id in a new document session and hands it to DiscoverSquid. DiscoverSquid asks for a
 * handshake, stores the returned Squid, saves it, and reports the outcome to the error collector
 * in the same way as the background finder, with log messages that name a new machine.
 */
using System;
using System.Threading.Tasks;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Pipefish;
using Pipefish.Core;
using Pipefish.Hosting;
using Raven.Client;

namespace CalvaDor.Communications.Handshaking
{
    /// <summary>
    /// Message that creates the finder and carries the document id of the machine whose Squid is to
    /// be found.
    /// </summary>
    public class PassiveTentacleSquidRequiredEvent : IMessage
    {
        public string MachineId { get; private set; }

        public PassiveTentacleSquidRequiredEvent(string machineId)
        {
            MachineId = machineId;
        }
    }

    public class NewPassiveTentacleSquidFinder : TransientActor, ICreatedByAsync<PassiveTentacleSquidRequiredEvent>, IReceiveAsync<PassiveTentacleSquidRequiredEvent>
    {
        private readonly IDocumentStore store;
        private readonly IHandshakeErrorCollector errorCollector;
        private readonly ILog log = Log.Octopus();

        public NewPassiveTentacleSquidFinder(IDocumentStore store, IHandshakeErrorCollector errorCollector)
        {
            this.store = store;
            this.errorCollector = errorCollector;
        }

        public async Task ReceiveAsync(PassiveTentacleSquidRequiredEvent message)
        {
            using (var session = store.SafeOpenSession())
            {
                var machine = session.LoadRequired<Machine>(message.MachineId);
                await DiscoverSquid(session, machine);
            }
        }

        private async Task<bool> DiscoverSquid(IDocumentSession session, Machine machine)
        {
            try
            {
                log.VerboseFormat("Finding SQUID for new machine {0}", machine.Name);
                // The request carries the machine's host, port and stored thumbprint, and the call
                // waits up to two minutes for the reply.
                var reply = await RequestAsync<PassiveTentacleHandshakeReply>(
                    new ActorId("Dispatcher", Space.Name),
                    new PassiveTentacleHandshakeRequest(LoggerReference.Null(Space.Name), machine.Uri.Host, machine.Uri.Port, machine.Thumbprint),
                    TimeSpan.FromMinutes(2));

                machine.Squid = reply.Squid;

                // The save comes only after a reply has arrived, so nothing is written for the
                // machine when the request throws.
                session.SaveChanges();
                errorCollector.OnHandshakeSuccess(machine);
                return true;
            }
            catch (Raven.Abstractions.Exceptions.ConcurrencyException ex)
            {
                // A concurrency conflict on save is logged as a warning only and is not reported
                // to the error collector.
                log.WarnFormat(ex, "Concurrent modification while discovering SQUID for new machine {0}", machine.Name);
            }
            catch (Exception ex)
            {
                log.ErrorFormat(ex, "Failed to discover SQUID for new machine {0}", machine.Name);
                errorCollector.OnHandshakeError(machine, ex);
            }
            return false;
        }
    }
}
