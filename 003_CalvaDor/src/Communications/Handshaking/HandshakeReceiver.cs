/*
 * Handles an incoming handshake by assigning the caller's Squid to every machine whose Thumbprint
 * matches and marking those machines as TentacleActive. It then saves them and asks the
 * distribution to reconfigure so the channels pick the machines up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using CalvaDor.Orchestration;
using Octopus.Shared.Communications.Handshaking;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.Communications.Handshaking
{
    public class HandshakeReceiver : IHandshakeReceiver
    {
        readonly IDocumentStore store;
        readonly IDistribution distribution;

        public HandshakeReceiver(IDocumentStore store, IDistribution distribution)
        {
            this.store = store;
            this.distribution = distribution;
        }

        public void HandshakeReceived(string untrustedCallerThumbprint, string callerSquid)
        {
            using (var session = store.SafeOpenSession())
            {
                List<Machine> machines = session.Query<Machine, MachinesIndex>()
                    .WaitForAges()
                    .Where(m => m.Thumbprint == untrustedCallerThumbprint)
                    .ToList();

                // An unknown thumbprint throws before anything is saved or reconfigured.
                if (machines.Count == 0)
                    throw new InvalidOperationException("No machine is configured with thumbprint " + untrustedCallerThumbprint);

                // Every matching machine gets the same Squid; Reconfigure keeps only one machine
                // per Squid, so only one of them reaches the channels.
                foreach (var machine in machines)
                {
                    machine.Squid = callerSquid;
                    machine.CommunicationStyle = CommunicationStyle.TentacleActive;
                }

                session.SaveChanges();
            }

            // Called after SaveChanges so that the query in Reconfigure can find the newly
            // assigned Squid.
            distribution.Reconfigure();
        }
    }
}
