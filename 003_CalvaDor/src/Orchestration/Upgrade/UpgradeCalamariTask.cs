/*
 * Updates Calamari as a machine task, limited to the requested machines that do not yet report the
 * latest version. The overrides give MachineTaskController the candidate list, one plan per
 * machine labelled with its name, the per-machine worker call, and the log and summary texts. They
 * also give a replacement health result used when a machine fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Health;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker;

namespace CalvaDor.Orchestration.Upgrade
{
    public class UpdateCalamariTaskArguments
    {
        /// <summary>
        /// Must be set before the task runs, because GetApplicableMachines calls Any() on it
        /// without a null check.
        /// </summary>
        public ReferenceCollection MachineIds { get; set; }
    }
    
    [TaskController("UpdateCalamari", typeof(UpdateCalamariTaskArguments))]
    public class UpdateCalamariTaskController : MachineTaskController
    {
        readonly UpdateCalamariTaskArguments arguments;

        public UpdateCalamariTaskController(UpdateCalamariTaskArguments arguments,
            IRelationalStore store,
            IWorkerFactory workerFactory,
            IMachineFinder machineFinder,
            ITaskContext taskContext,
            IHealthCheckService healthCheckService,
            IMachineService machineService)
                : base(store, workerFactory, machineFinder, taskContext, healthCheckService, machineService)
        {
            this.arguments = arguments;
        }

        protected override string FatalSummaryMessage => "One or more machines could not have Calamari updated. Please see the output Log for details.";
        protected override string ExceptionMessage => "At least one machines was not successfully updated with the latest version of Calamari.";
        protected override string NoMachinesMessage => "No machines needs Calamari upgraded";
        /// <summary>
        /// The {0:n0} and {1:n0} formats print counts with group separators, e.g. "1,200 of 1,500
        /// machines updated...".
        /// </summary>
        protected override string ProgressMessage => "{0:n0} of {1:n0} machines updated with latest version of Calamari";
        protected override string AffectedMachineCountMessage => "{0:n0} machines will have Calamari updated to the latest version.";

        protected override List<Machine> GetApplicableMachines()
        {
            // An empty ID list yields no machines and skips the query entirely.
            if (!arguments.MachineIds.Any()) return new List<Machine>();
            var machineCriteria = new MachineCriteria()
                        .LimitByIncludedMachines(arguments.MachineIds);

            // Machines that already report the latest Calamari are dropped. Running the task again
            // for the same IDs therefore only touches those still behind.
            return MachineFinder
                .FindAll(machineCriteria)
                .Where(m => !m.HasLatestCalamari)
                .ToList();
        }

        protected override IEnumerable<Planned<Machine>> GetMachinePlans(List<Machine> applicableMachines)
        {
            return applicableMachines.Select(machine => Planned.Create(machine, machine.Name));
        }

        protected override void InvokeWorkerAction(IWorker worker, Machine machine)
        {
            // The per-machine work is one UpdateCalamari call on the worker chosen for that
            // machine.
            Log.Verbose("Updating Calamari");
            worker.UpdateCalamari();
        }

        /// <summary>
        /// Ignores the given scriptResult and ex and builds a fresh result with a zero first
        /// argument. Its output variables carry the machine's Tentacle version and
        /// HasLatestCalamariVersion "false", so the machine's health still shows Calamari as out of
        /// date. When Health is null, the ?. chain gives a null version value instead of throwing.
        /// </summary>
        protected override MachineHealthResult GetErrorResult(Machine machine, Octopus.Worker.Scripting.ScriptResult scriptResult, Exception ex)
        {
            var result = new Octopus.Worker.Scripting.ScriptResult(0, new Octopus.Worker.Scripting.ScriptOutputFilter()
            {
                OutputVariables =
                {
                    { "TentacleVersion", machine.Health?.Version.ToString() },
                    { SpecialVariables.HasLatestCalamariVersion, "false" }
                }
            });
            return MachineHealthResult.FromScriptResult(machine, result);
        }
    }
}
