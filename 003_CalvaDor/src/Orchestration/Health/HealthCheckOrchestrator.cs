/*
 * Runs a health check across machines as a persistent actor. On StartHealthCheckCommand it loads
 * the machines to check and works out per-machine and total timeouts. It records one
 * MachineHealthCheck per machine in Data, then starts a guided operation with one
 * StartTentacleHealthCheckRequest per distinct SQUID, up to 15 at a time. Each
 * HealthCheckDoneReply copies its result onto every recorded machine with that SQUID. When the
 * supervised operation completes, HealthCheckComplete marks unreported machines as failed, stores
 * the results and succeeds only if every machine is Complete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using Octopus.Platform.Deployment.Documents;
using Octopus.Platform.Deployment.Guidance;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Health;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Model;
using Octopus.Platform.Util;
using Pipefish;
using Pipefish.Messages;
using Pipefish.Supervision;
using Raven.Abstractions.Data;
using Raven.Client;

namespace CalvaDor.Orchestration.Health
{
    [Description("Health Check")]
    public partial class HealthCheckOrchestrator : PersistentActor<HealthCheckOrchestrationState>,
        ICreatedBy<StartHealthCheckCommand>,
        IReceive<StartHealthCheckCommand>,
        IReceive<HealthCheckDoneReply>
    {
        /// <summary>
        /// Operation name used both when configuring supervision and when beginning the guided
        /// operation, so the two must stay identical.
        /// </summary>
        private const string HealthCheck = "Health Check";
        /// <summary>
        /// Floor applied to the total timeout after any default or derived value is chosen.
        /// </summary>
        private readonly static TimeSpan MinimumProcessTimeout = TimeSpan.FromSeconds(40);
        /// <summary>
        /// Floor applied to the per-machine timeout after any default or derived value is chosen.
        /// </summary>
        private readonly static TimeSpan MinimumMachineTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Passed to BeginOperation as the number of machine checks allowed to run at once.
        /// </summary>
        private const int Concurrency = 15;
        /// <summary>
        /// Ratio between the total timeout and the per-machine timeout; for example a 30s machine
        /// timeout gives a 150s total.
        /// </summary>
        private const int TimeoutFactor = 5;
        private readonly IDocumentStore store;
        private readonly ISupervisedActivity supervised;
        private readonly IGuided guided;

        public HealthCheckOrchestrator(IDocumentStore store)
        {
            this.store = store;

            // A failing item lets the other machines continue, and completion always goes through
            // HealthCheckComplete so every machine gets a final state.
            supervised = RegisterAspect(new SupervisedActivity(config =>
            {
                config
                    .Operation(HealthCheck)
                        .OnFirstChanceItemFailure((id, message) => Intervention.Continue)
                        .OnCompletion(HealthCheckComplete);
            }));

            // An operation-level failure also continues instead of ending the activity.
            guided =
                RegisterAspect(
                    new Guided(supervised).OnOperationFailure(error => Intervention.Continue));
        }

        /// <summary>
        /// Only TentaclePassive machines get their Uri appended, giving the name followed by " at "
        /// and the Uri; other styles show the name alone.
        /// </summary>
        static string Describe(Machine machine)
        {
            return machine.CommunicationStyle != CommunicationStyle.TentaclePassive
                ? machine.Name
                : machine.Name + " at " + machine.Uri;
        }

        /// <summary>
        /// The Select is lazy and calls PlanChild on each enumeration, so Receive materialises it
        /// with ToList and GetCommands and GetCheckInfo then share one logger per machine.
        /// </summary>
        IEnumerable<MachineInfo> GetMachineInfo(IEnumerable<Machine> machines)
        {
            return machines.Select(machine =>
            {
                var descrtiption = Describe(machine);

                return new MachineInfo
                {
                    Machine = machine,
                    Description = descrtiption,
                    Logger = supervised.Activity.PlanChild(
                        string.Concat("Check machine: ", descrtiption))
                };
            });
        }

        /// <summary>
        /// The first machine with a given SQUID gets a request and later ones only get a warning on
        /// their own logger. The HashSet lives in the lazy query, so it must be enumerated once.
        /// The request timeout is read from Data.MachineContactTimeout during enumeration, so that
        /// value must already be set.
        /// </summary>
        IEnumerable<GuidedOperationItem> GetCommands(IEnumerable<MachineInfo> machineInfo)
        {
            var seenSquids = new HashSet<string>();
            return machineInfo
                .Where(detail =>
                {
                    var machine = detail.Machine;
                    if (seenSquids.Contains(machine.Squid))
                    {
                        supervised.Activity.WarnFormat(detail.Logger,
                            "Machine {0} uses the same endpoint (physical Tentacle with SQUID {1}) as other machines.",
                            machine.Name, machine.Squid);

                        return false;
                    }

                    seenSquids.Add(machine.Squid);
                    return true;
                })
                .Select(detail =>
                {
                    var machine = detail.Machine;
                    var commandDescription = "Check machine: " + detail.Description;

                    // Host and Port are passed as null when the machine has no Uri.
                    return new GuidedOperationItem(commandDescription,
                        new StartTentacleHealthCheckRequest(detail.Logger, Data.MachineContactTimeout,
                            machine.Id, machine.Squid, machine.Endpoint.ToString(),
                            machine.Uri != null ? machine.Uri.Host : null,
                            machine.Uri != null ? (int?)machine.Uri.Port : (int?)null,
                            machine.Thumbprint, machine.CommunicationStyle, detail.Description));
                });
        }

        /// <summary>
        /// Builds one record for every machine, SQUID duplicates included, so each duplicate still
        /// gets a final state from the shared reply or from FinaliseChecks.
        /// </summary>
        IEnumerable<MachineHealthCheck> GetCheckInfo(IEnumerable<MachineInfo> list)
        {
            return list.Select(x => new MachineHealthCheck(
                x.Machine.Id,
                x.Logger,
                x.Machine.Squid,
                x.Machine.Endpoint.ToString(),
                x.Description
                ));
        }

        public void Receive(StartHealthCheckCommand command)
        {

            // Replaces any earlier state, so each command starts with an empty machine list.
            Data = new HealthCheckOrchestrationState
                {
                    Logger = command.Logger,
                    Machines = new List<MachineHealthCheck>()
                };

            IList<Machine> machines;
            using (var session = store.SafeOpenSession())
            {

                if (command.EnvironmentId != null)
                {
                    var environment = session.LoadRequired<DeploymentEnvironment>(command.EnvironmentId);

                    // With MachineIds set, the trailing space keeps the ids apart from "in";
                    // without them the text reads "machines in" and the environment name.
                    supervised.Activity.InfoFormat("Starting health check for machines {0}in {1}.",
                        command.MachineIds != null ? string.Join(", ", command.MachineIds) +
                                                     " " : "", environment.Name);
                }
                else if (command.MachineIds != null)
                {
                    supervised.Activity.InfoFormat("Starting health check for machines {0}",
                        string.Join(", ", command.MachineIds));
                }
                else
                {
                    supervised.Activity.Info("Starting health check for all environments.");
                }

                machines = GetMachinesToCheck(session, command.EnvironmentId, command.MachineIds);

                // Returning inside the using disposes the session; no timeouts are set and no
                // operation begins.
                if (!machines.Any())
                {
                    supervised.SucceedWithInfo("There are no active machines to check.");
                    return;
                }
            }

            var timeouts = GetTimeouts(command.Timeout, command.MachineTimeout);

            // Set before GetCommands is enumerated, because each request captures this value.
            Data.MachineContactTimeout = timeouts.MachineTimeout;

            supervised.UpdateProcessTimeout(timeouts.TotalTimeout);

            supervised.Activity.VerboseFormat("TentacleTimeout set at {0}", timeouts.TotalTimeout);

            supervised.Activity.Info("The following tentacles will be checked:");

            foreach (var machine in machines)
            {
                supervised.Activity.Info(Data.Logger, " - " + Describe(machine));
            }

            // ToList keeps one MachineInfo, and so one planned logger, per machine for both uses
            // that follow.
            var machineInfo = GetMachineInfo(machines).ToList();

            var commands = GetCommands(machineInfo).ToList();
            Data.Machines.AddRange(GetCheckInfo(machineInfo));

            guided.BeginOperation(HealthCheck, commands, Concurrency);
        }

        /// <summary>
        /// Examples: (null, 30s) gives total 150s; (100s, null) gives machine 20s; both null gives
        /// 5 min and 1 min; both given are used as they are. The floors then apply separately, so
        /// (null, 5s) becomes total 40s and machine 8s, which no longer keeps the 5x ratio.
        /// </summary>
        private static Timeouts GetTimeouts(TimeSpan? totalTimeout, TimeSpan? machineTimeout)
        {
            if (totalTimeout == null && machineTimeout != null)
            {
                totalTimeout = TimeSpan.FromTicks(machineTimeout.Value.Ticks * TimeoutFactor);
            }
            else if (machineTimeout == null && totalTimeout != null)
            {
                machineTimeout = TimeSpan.FromTicks(totalTimeout.Value.Ticks / TimeoutFactor);
            }
            else if (totalTimeout == null && machineTimeout == null)
            {
                machineTimeout = TimeSpan.FromMinutes(1);
                totalTimeout = TimeSpan.FromMinutes(5);
            }

            totalTimeout = TimeSpan.FromTicks(Math.Max(totalTimeout.Value.Ticks,
                MinimumProcessTimeout.Ticks));
            machineTimeout = TimeSpan.FromTicks(Math.Max(machineTimeout.Value.Ticks,
                MinimumMachineTimeout.Ticks));

            return new Timeouts(machineTimeout.Value, totalTimeout.Value);
        }

        /// <summary>
        /// Immutable pair of timeouts returned by GetTimeouts.
        /// </summary>
        internal class Timeouts
        {
            private readonly TimeSpan machineTimeout;
            private readonly TimeSpan totalTimeout;

            public Timeouts(TimeSpan machineTimeout, TimeSpan totalTimeout)
            {
                this.machineTimeout = machineTimeout;
                this.totalTimeout = totalTimeout;
            }

            public TimeSpan MachineTimeout
            {
                get { return machineTimeout; }
            }

            public TimeSpan TotalTimeout
            {
                get { return totalTimeout; }
            }
        }

        /// <summary>
        /// Matches on SQUID rather than machine Id, so every machine sharing that Tentacle endpoint
        /// takes the same result; a reply with an unknown SQUID changes nothing.
        /// </summary>
        public void Receive(HealthCheckDoneReply message)
        {
            foreach (var machine in Data.Machines.Where(m => m.Squid == message.Squid))
            {
                machine.State = message.State;
                machine.MachineName = message.MachineName;
                machine.RunningAs = message.RunningAs;
                machine.Version = message.Version;
                machine.Error = message.Error;
            }
        }

        /// <summary>
        /// A machine still InProgress when the operation completes never had a reply applied, so it
        /// is forced to Failed with an explanatory error.
        /// </summary>
        void FinaliseChecks()
        {
            var machines = Data.Machines.Where(x => x.State == TentacleHealthCheckState.InProgress).ToList();

            foreach (var machine in machines)
            {
                machine.State = TentacleHealthCheckState.Failed;
                machine.Error = "The machine did not report its health.";
                supervised.Activity.Fatal(machine.Logger, "The machine did not report its health, marked as failed.");
            }
        }

        /// <summary>
        /// Called by supervision on completion. Finalising runs before storing so the stored
        /// results hold no InProgress entries.
        /// </summary>
        void HealthCheckComplete()
        {
            FinaliseChecks();
            supervised.Activity.Trace("Health check complete, storing results.");

            StoreResults();

            // Data.Machines is not empty here, since Receive returns early when there are no
            // machines and never begins the operation.
            var success = Data.Machines.All(m => m.State == TentacleHealthCheckState.Complete);
            if (success)
                supervised.SucceedWithInfo("Health check completed successfully.");
            else
                supervised.Fail(
                    "The health check failed. One or more machines were not available.");
        }
    }
}
