/*
 * Runs one script body on a set of target machines and reports the outcome through a supervised
 * activity. Receive chooses targets either from explicit machine IDs or from environment and role
 * filters. It then dispatches one tentacle command per distinct Squid value and collects the task
 * IDs. It starts the RunScript operation only after every dispatch, so the completion handler set
 * in the constructor reports success once those tasks finish.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.RunScript;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Model;
using Octopus.Platform.Security;
using CalvaDor.Orchestration.Environments;
using Pipefish;
using Raven.Client;
using Raven.Client.Linq;

#endregion

namespace CalvaDor.Orchestration.RunScript
{
    [Description("Run Ad-hoc Script")]
    public partial class RunScriptOrchestrator : PersistentActor<RunScriptOrchestrationState>, ICreatedBy<StartRunScriptCommand>, IReceive<StartRunScriptCommand>
    {
        /// <summary>
        /// Floor for the process timeout: a requested 10 seconds becomes 40, while 60 seconds stays
        /// 60.
        /// </summary>
        private static readonly TimeSpan MinimumProcessTimeout = TimeSpan.FromSeconds(40.0);
        private const string RunScript = "Run Script";
        private readonly IDocumentStore store;
        private readonly ISupervisedActivity supervised;

        public RunScriptOrchestrator(IDocumentStore store)
        {
            this.store = store;
            // The completion lambda reads the supervised field only when the operation completes,
            // which is after RegisterAspect has returned and the field has been assigned.
            supervised = RegisterAspect(new SupervisedActivity(config =>
            {
                // This operation name must match the one passed to BeginOperation at the end of
                // Receive.
                var handle = config.Operation(RunScript);
                handle.OnCompletion(() => supervised.SucceedWithInfo("The script ran on all machines successfully."));
            }));
        }

        public void Receive(StartRunScriptCommand command)
        {
            var timeout = command.Timeout > MinimumProcessTimeout ? command.Timeout : MinimumProcessTimeout;
            supervised.UpdateProcessTimeout(timeout);

            // Starts each run with fresh persisted state.
            Data = new RunScriptOrchestrationState();

            IList<Machine> machines;

            using (var session = store.SafeOpenSession())
            {
                // Explicit machine IDs take precedence, so environment and role filters are
                // ignored whenever at least one ID is given.
                if (command.MachineIds != null && command.MachineIds.Any())
                {
                    supervised.Activity.InfoFormat("Running script on {0} machines.", command.MachineIds.Length);

                    // Duplicate IDs are removed so that each machine is loaded once.
                    var distinctIds = command.MachineIds.Distinct();
                    var loadedMachines = session.LoadCurrent<Machine>(distinctIds);

                    // Disabled machines and machines without a Squid value are dropped here.
                    machines = (from machine in loadedMachines
                                where !machine.IsDisabled && machine.Squid != null
                                select machine).ToList();

                    // A mismatch only logs a warning, and the run continues with the machines that
                    // passed the filter.
                    if (machines.Count != command.MachineIds.Count())
                    {
                        supervised.Activity.WarnFormat("{0} machine IDs were specified, but only {1} were loaded. Disable machines may be excluded.",
                            command.MachineIds.Length, machines.Count);
                    }
                }
                else
                {
                    // Null filters become empty arrays, so LoadMachines never receives null.
                    machines = LoadMachines(session, command.EnvironmentIds ?? new string[0], command.TargetRoles ?? new string[0]);
                }

                // With no targets the activity succeeds at once, nothing is dispatched and no
                // operation begins.
                if (!machines.Any())
                {
                    supervised.Activity.WarnFormat("There are no active target machines.");
                    supervised.Succeed();
                    return;
                }
            }

            supervised.UpdateProcessTimeout(timeout);
            supervised.Activity.VerboseFormat("TentacleTimeout set at {0}", timeout);

            supervised.Activity.Info("The script will run on the following machines:");
            foreach (var machine in machines)
            {
                supervised.Activity.Info(" - " + Describe(machine));
            }

            // Holds the Squid values already sent a script. If machines A and B share one, A gets
            // the script and B gets a finished child entry with a warning.
            var machinesWithDuplicateEndpoints = new HashSet<string>();

            var tentacleTaskIds = new List<Guid>();
            foreach (var machine in machines)
            {
                var tentacleActivity = supervised.Activity.PlanChild("Run script on: " + Describe(machine));
                if (machinesWithDuplicateEndpoints.Contains(machine.Squid))
                {
                    supervised.Activity.Warn(tentacleActivity, "This machine shares its endpoint.");
                    supervised.Activity.Finished(tentacleActivity);
                    continue;
                }

                machinesWithDuplicateEndpoints.Add(machine.Squid);

                // Correlates the tentacle task with both this task and the machine.
                var correlations = new ReferenceCollection {command.TaskId, machine.Id};
                supervised.Activity.InfoFormat(tentacleActivity, "Sending script to {0} with SQUID {1}...", Describe(machine), machine.Squid);
                var tentacleTask = Dispatch(new RunScriptOnTentacleCommand(
                    tentacleActivity,
                    machine.Id,
                    command.ScriptBody,
                    new List<Octopus.Platform.Variables.Variable>(), // Ad-hoc deployments don't support variables
                    correlations
                    ));
                // Only dispatched tasks are tracked, so skipped machines do not hold up
                // completion.
                tentacleTaskIds.Add(tentacleTask.Id);
            }

            supervised.BeginOperation(RunScript, tentacleTaskIds);
        }

        private static string Describe(Machine machine)
        {
            // Only passive tentacles also show their URI.
            if (machine.CommunicationStyle != CommunicationStyle.TentaclePassive) return machine.Name;
            return machine.Name + " at " + machine.Uri;
        }
    }
}
