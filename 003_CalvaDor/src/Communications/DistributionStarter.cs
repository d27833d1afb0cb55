/*
 * Keeps every distribution channel's set of configured machines in step with the document store.
 * Start starts each channel and then runs Reconfigure. Reconfigure loads the enabled machines that
 * have a Squid and compares them with the snapshot from the last run. It then tells every channel
 * to remove stale entries and configure new ones, and replaces the snapshot. Reconfigure holds a
 * lock, so concurrent calls apply their changes one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Extensions;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using CalvaDor.Orchestration;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.Communications
{
    public class DistributionStarter : IDistributionStarter, IDistribution
    {
        readonly Lazy<IEnumerable<IDistributionChannel>> channels;
        readonly IDocumentStore store;
        readonly object sync = new object();
        /// <summary>
        /// Snapshot of the machines last pushed to the channels, keyed by Id ignoring case;
        /// replaced whole at the end of each Reconfigure.
        /// </summary>
        IDictionary<string, Machine> configuredMachines = new Dictionary<string, Machine>(StringComparer.OrdinalIgnoreCase);

        public DistributionStarter(Lazy<IEnumerable<IDistributionChannel>> channels, IDocumentStore store)
        {
            this.channels = channels;
            this.store = store;
        }

        public void Start()
        {
            foreach (var channel in channels.Value)
            {
                channel.Start();
            }
            Reconfigure();
        }

        void Configure(Machine machine)
        {
            foreach (var channel in channels.Value)
            {
                channel.ConfigureMachine(machine);
            }
        }

        void Remove(Machine machine)
        {
            foreach (var channel in channels.Value)
            {
                channel.RemoveMachine(machine);
            }
        }

        public void Stop()
        {
            foreach (var channel in channels.Value)
            {
                channel.Stop();
            }
        }

        public void Reconfigure()
        {
            lock (sync)
            {
                using (var session = store.SafeOpenSession())
                {
                    // The IsDisabled and Squid filter is applied again after fetching, and at most
                    // one machine is kept per Squid, so two machines sharing a Squid never both
                    // reach the channels.
                    var machines = session.Query<Machine, MachinesIndex>()
                        .WaitForAges()
                        .Where(m => !m.IsDisabled && m.Squid != null)
                        .FetchAllUnsynchronized()
                        .Where(m => !session.IsMarkedForDeletion(m))
                        .Where(m => !m.IsDisabled && m.Squid != null)
                        .DistinctBy(m => m.Squid)
                        .ToList();

                    var newMachines = machines.ToDictionary(m => m.Id, StringComparer.OrdinalIgnoreCase);

                    // A changed Endpoint counts as both a removal and an addition: with old {A:e1,
                    // B:e2} and new {A:e1, B:e3, C:e4}, the old B is removed, then the new B and C
                    // are configured, and A is left alone. Both queries are lazy, so they must be
                    // enumerated before configuredMachines is reassigned below.
                    var removeMachines =
                        configuredMachines.Where(c => !newMachines.ContainsKey(c.Key) || !c.Value.Endpoint.Equals(newMachines[c.Key].Endpoint))
                            .Select(c => c.Value);
                    var addMachines =
                        newMachines.Where(m => !configuredMachines.ContainsKey(m.Key) || !m.Value.Endpoint.Equals(configuredMachines[m.Key].Endpoint))
                            .Select(m => m.Value);

                    foreach (var machine in removeMachines)
                    {
                        Remove(machine);
                    }

                    foreach (var machine in addMachines)
                    {
                        Configure(machine);
                    }

                    configuredMachines = newMachines;
                }
            }
        }
    }
}
