/*
 * Runs one tentacle upgrade as a persistent actor. A StartOutdatedTentacleUpgradeCommand resets
 * the state, picks enabled machines that need upgrading, resolves the tentacle package for this
 * assembly's version and starts a guided operation with one command per distinct Squid.
 * TentacleUpgradedEvent and item failures then update the per-machine records in Data.Machines.
 * The run ends in one of two ways: the supervised operation completes, which calls
 * UpgradeComplete, or the 30-day timeout fires. Either way, StoreResults runs before the activity
 * succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Octopus.Platform.Deployment.Guidance;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Upgrade;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Util;
using Pipefish;
using Pipefish.Messages;
using Pipefish.Messages.Timing;
using Raven.Client;
using Raven.Client.Linq;

namespace CalvaDor.Orchestration.Upgrade
{
    [Description("Tentacle Upgrade Check")]
    public partial class OutdatedTentacleUpgradeOrchestrator : PersistentActor<OutdatedTentacleUpgradeOrchestrationState>,
        ICreatedBy<StartOutdatedTentacleUpgradeCommand>, 
        IReceive<StartOutdatedTentacleUpgradeCommand>,
        IReceive<TentacleUpgradedEvent>,
        IReceive<TimeoutElapsedEvent>
    {
        /// <summary>
        /// The timeout is set only after at least one machine is found, so a run with nothing to
        /// upgrade never waits on it.
        /// </summary>
        static readonly TimeSpan UpgradeTimeout = TimeSpan.FromDays(30);
        /// <summary>
        /// Passed to BeginOperation as the number of upgrade commands allowed to run at once.
        /// </summary>
        static readonly int Concurrency = 10;
        /// <summary>
        /// This operation key is shared by the SupervisedActivity configuration and BeginOperation,
        /// and both must use the same string for the completion and item-failure callbacks to reach
        /// this class.
        /// </summary>
        const string Upgrade = "Upgrade";
        private readonly IDocumentStore store;
        private readonly ITentaclePackageLocator packageLocator;
        private readonly SupervisedActivity supervised;
        private readonly Guided guided;

        public OutdatedTentacleUpgradeOrchestrator(IDocumentStore store, ITentaclePackageLocator packageLocator)
        {
            this.store = store;
            this.packageLocator = packageLocator;
            // Guided wraps supervised, so supervised must be registered first.
            supervised = RegisterAspect(new SupervisedActivity(config =>
            {
                config.Operation(Upgrade)
                    .OnCompletion(UpgradeComplete)
                    .OnItemFailure(TentacleUpgradeFailed);
            }));
            guided = RegisterAspect(new Guided(supervised));
        }

        public void Receive(StartOutdatedTentacleUpgradeCommand command)
        {
            // The state is replaced before anything else, so Data.Machines is an empty list even
            // on the early-return path that the other handlers iterate.
            Data = new OutdatedTentacleUpgradeOrchestrationState
            {
                Logger = command.Logger,
                Machines = new List<MachineUpgrade>()
            };

            var machines = GetMachines(command);
            if (!machines.Any())
            {
                supervised.Activity.Info("There are no active tentacles to upgrade.");
                supervised.Succeed();
                return;
            }

            // We'll give it 30 days
            SetTimeout(UpgradeTimeout);

            // The package version comes from this assembly's file version (see
            // GetPackageToUpload).
            var package = GetPackageToUpload();

            supervised.Activity.Info("Tentacle package is: " + package);
            supervised.Activity.Info("The following tentacles will be upgraded:");
            foreach (var machine in machines)
            {
                supervised.Activity.Info(" - " + machine.Endpoint + " (thumbprint: " + machine.Thumbprint + ")");
            }
            
            // One record is made per Machine document, each with its own planned child activity.
            // Machines sharing a Squid still get separate records here, even though CreateCommands
            // sends only one command for them.
            Data.Machines = machines.Select(m => new MachineUpgrade(m.Id,
                                                                    supervised.Activity.PlanChild("Upgrade tentacle: " + m.Name + " (" + m.Endpoint + ")"),
                                                                    m.Squid,
                                                                    m.Endpoint.ToString())).ToList();

            var commands = CreateCommands(package);
            guided.BeginOperation(Upgrade, commands, Concurrency);
        }

        /// <summary>
        /// This sends only one command per Squid. For example, if machines A and B share a Squid,
        /// only A gets an UpgradeTentacleCommand, and B gets a warning in its own log. A's outcome
        /// later updates both records through their shared Squid.
        /// </summary>
        List<GuidedOperationItem> CreateCommands(StoredPackage package)
        {
            var command = new List<GuidedOperationItem>();
            var upgradedMachines = new HashSet<string>();
            foreach (var machine in Data.Machines)
            {
                if (upgradedMachines.Contains(machine.Squid))
                {
                    supervised.Activity.Warn(machine.Logger, "This machine shares its endpoint.");
                    continue;
                } 
                upgradedMachines.Add(machine.Squid);
                var item = new GuidedOperationItem(
                    "Upgrading " + machine.Endpoint + "...",
                    new UpgradeTentacleCommand(machine.Squid, machine.Logger, package),
                    null);

                command.Add(item);
            }
            return command;
        }

        /// <summary>
        /// The selection is chosen in this order: an environment (optionally narrowed by
        /// MachineIds), then an explicit non-empty MachineIds list, then all machines.
        /// </summary>
        List<Machine> GetMachines(StartOutdatedTentacleUpgradeCommand command)
        {
            List<Machine> machinesToUpgrade;

            using (var session = store.SafeOpenSession())
            {
                // MachineIds is passed along too, so an environment plus machine ids returns only
                // the listed machines in that environment.
                if (command.EnvironmentId != null)
                {
                    var deploymentEnvironment = session.LoadRequired<DeploymentEnvironment>(command.EnvironmentId);
                    supervised.Activity.InfoFormat("Performing upgrade for machines in {0}", deploymentEnvironment.Name);
                    machinesToUpgrade = GetMachinesToUpgrade(deploymentEnvironment.Id, command.MachineIds);
                }
                else if (command.MachineIds != null && command.MachineIds.Any())
                {
                    supervised.Activity.InfoFormat("Performing upgrade for machines {0}", string.Join(", ", command.MachineIds));
                    machinesToUpgrade = GetMachinesToUpgrade(null, command.MachineIds);
                }
                else
                {
                    supervised.Activity.Info("Performing an upgrade of all machines");
                    machinesToUpgrade = GetMachinesToUpgrade(null, null);
                }
            }
            return machinesToUpgrade;
        }
        
        /// <summary>
        /// Every record with the reported Squid is marked, including ones skipped as shared. An
        /// event with an unknown Squid changes nothing.
        /// </summary>
        public void Receive(TentacleUpgradedEvent message)
        {
            foreach (var machine in Data.Machines.Where(m => m.Squid == message.TentacleSquid))
            {
                machine.State = MachineUpgradeState.Completed;
                machine.Version = message.Version;
            }
        }

        Intervention TentacleUpgradeFailed(Guid activityId, Error error)
        {
            // Single throws if no record, or more than one record, has this activity id.
            var machine = Data.Machines.Single(m => m.ActivityId == activityId);
            // The failure is copied to every record sharing the Squid, because those machines had
            // no command of their own.
            foreach (var item in Data.Machines.Where(m => m.Squid == machine.Squid))
            {
                item.State = MachineUpgradeState.Failed;
                item.Error = error.Message;
            }
            return Intervention.Die;
        }

        void UpgradeComplete()
        {
            StoreResults();

            // Records still Unknown count as not completed, so any machine without a
            // TentacleUpgradedEvent fails the whole run.
            if (Data.Machines.Any(m => m.State != MachineUpgradeState.Completed))
            {
                supervised.Fail("One or more machines failed to upgrade, please see the output log.");
                return;
            }
            supervised.Succeed();
        }

        public void Receive(TimeoutElapsedEvent message)
        {
            supervised.Activity.Info("Upgrade timed out.");
            foreach (var machineUpgrade in Data.Machines)
            {
                // Only records still Unknown are failed; records already Completed or Failed keep
                // their result.
                if (machineUpgrade.State == MachineUpgradeState.Unknown)
                {
                    machineUpgrade.State = MachineUpgradeState.Failed;
                    machineUpgrade.Error = "The machine was not upgraded.";
                    supervised.Activity.Error(machineUpgrade.Logger, "Timed out waiting for the machine to upgrade");
                }
            }

            StoreResults();

            supervised.Fail("Replies were not received from all machines in time to complete the upgrade.");
        }

        /// <summary>
        /// Loads every enabled machine from the EnabledMachinesByEnvironment index, keeps those
        /// with NeedsUpgrading true and not disabled, then filters by environment and/or ids.
        /// </summary>
        List<Machine> GetMachinesToUpgrade(string environmentId, string[] machineIds)
        {
            List<Machine> machinesToUpgrade;
            using (var session = store.SafeOpenSession())
            {
                var unsyncResult = session.Query<EnabledMachinesByEnvironment.Result, EnabledMachinesByEnvironment>()
                    .AsProjection<EnabledMachinesByEnvironment.Result>()
                    .Include(m => m.MachineId)
                    .FetchAllUnsynchronized();

                // Include prefetches the machine documents with the query, so each Load here is
                // served from the session.
                Func<EnabledMachinesByEnvironment.Result, Machine> loadMachine = e => session.Load<Machine>(e.MachineId);

                // The session returns the same instance for a repeated id, so Distinct collapses
                // index rows that point to one machine. NeedsUpgrading == true keeps only machines
                // explicitly flagged.
                machinesToUpgrade = unsyncResult.Select(loadMachine)
                    .Distinct()
                    .Where(x => x.NeedsUpgrading == true)
                    .Where(x => !x.IsDisabled)
                    .ToList();

                // For example, with environment "E1" and ids ["M1"], only M1 is kept, and only if
                // it belongs to E1. Null or empty values skip their filter.
                if (!String.IsNullOrEmpty(environmentId) && machineIds != null && machineIds.Any())
                    machinesToUpgrade = machinesToUpgrade.Where(
                            e => e.EnvironmentIds.Contains(environmentId) && machineIds.Contains(e.Id)).ToList();
                else if (!String.IsNullOrEmpty(environmentId))
                    machinesToUpgrade = machinesToUpgrade.Where(
                            e => e.EnvironmentIds.Contains(environmentId)).ToList();
                else if (machineIds != null && machineIds.Any())
                    machinesToUpgrade = machinesToUpgrade.Where(e => machineIds.Contains(e.Id)).ToList();
            }
            return machinesToUpgrade;
        }

        StoredPackage GetPackageToUpload()
        {
            // The package requested matches this assembly's file version, so tentacles are brought
            // to the server's own version.
            var version = typeof (OutdatedTentacleUpgradeOrchestrator).Assembly.GetFileVersion();
            return packageLocator.GetTentaclePackage(version);
        }
    }
}
