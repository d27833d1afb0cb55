/*
 * Upgrades Tentacle on deployment targets as a machine task. Candidates come from one environment,
 * else an explicit ID list, else every machine. They are then filtered to machines whose upgrade
 * is suggested, supported by the endpoint, not locked and not disabled. Before each machine is
 * handled, the store is polled for queued or executing Deploy tasks whose variable sets reference
 * that machine. The poll waits up to ten minutes in 30-second steps and fails that machine's run
 * if any remain. The worker receives username and password variables when the machine's tentacle
 * update account is a UsernamePasswordAccount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.Joins;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Health;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Time;
using Octopus.Worker;

namespace CalvaDor.Orchestration.Upgrade
{
    public class UpgradeTaskArguments
    {
        public string EnvironmentId { get; set; }
        /// <summary>
        /// Starts empty and cannot be replaced, only added to; it is consulted only when
        /// EnvironmentId is blank.
        /// </summary>
        public ReferenceCollection MachineIds { get; } = new ReferenceCollection();
    }

    [TaskController("Upgrade", typeof(UpgradeTaskArguments))]
    public class UpgradeTaskController : MachineTaskController
    {
        readonly UpgradeTaskArguments arguments;
        readonly IClock clock;
        readonly ISleep sleep;
        
        /// <summary>
        /// Together with the 10-minute timeout below, this allows roughly 20 re-checks before
        /// giving up.
        /// </summary>
        const int SleepBetweenBlockCheckInMilliseconds = 30000; // 30 seconds
        const int UpgradeTaskBlockTimeoutInMinutes = 10;

        public UpgradeTaskController(UpgradeTaskArguments arguments,
            IRelationalStore store,
            IWorkerFactory workerFactory,
            IMachineFinder machineFinder,
            ITaskContext taskContext,
            IHealthCheckService healthCheckService,
            IMachineService machineService,
            IClock clock,
            ISleep sleep) : base(store, workerFactory, machineFinder, taskContext, healthCheckService, machineService)
        {
            this.arguments = arguments;
            this.clock = clock;
            this.sleep = sleep;
        }

        protected override IEnumerable<Planned<Machine>> GetMachinePlans(List<Machine> availableMachines)
        {
            return availableMachines.Select(machine => Planned.Create(machine, machine.Name));
        }

        protected override List<Machine> GetApplicableMachines()
        {
            using (var transaction = Store.BeginTransaction(RetriableOperation.Read, $"{nameof(UpgradeTaskController)}.{nameof(GetApplicableMachines)}"))
            {
                var machineCriteria = new MachineCriteria();
                // EnvironmentId wins over MachineIds; when both are supplied, the ID list is
                // ignored.
                if (!string.IsNullOrWhiteSpace(arguments.EnvironmentId))
                {
                    var environment = transaction.LoadRequired<DeploymentEnvironment>(arguments.EnvironmentId);
                    Log.InfoFormat("Starting Tentacle upgrade for deployment targets in: {0}", environment.Name);
                    machineCriteria.LimitByEnvironments(arguments.EnvironmentId);
                }
                else if (arguments.MachineIds != null && arguments.MachineIds.Count > 0)
                {
                    Log.InfoFormat("Starting Tentacle upgrade for a limited set of deployment targets");
                    machineCriteria.LimitByIncludedMachines(arguments.MachineIds);
                }
                else
                {
                    // With neither argument given, the criteria stays unrestricted, so every
                    // machine is a candidate before the CanPerformUpgrade filter.
                    Log.Info("Starting Tentacle upgrade for all environments");
                }

                return MachineFinder
                    .FindAll(machineCriteria)
                    .Where(CanPerformUpgrade)
                    .ToList();
            }
        }

        protected override void PerformTask(Machine machine)
        {
            // The wait runs per machine just before its upgrade. A deployment that starts after
            // planning is therefore still seen for machines handled later.
            BlockUpgradeIfDeploymentIsRunning(machine.Id);
            
            base.PerformTask(machine);
        }

        void BlockUpgradeIfDeploymentIsRunning(string machineId)
        {
            var runningDeployments = GetRunningDeployments(machineId);
            // In the usual case nothing is running, and this returns without touching the clock or
            // sleeping.
            if (runningDeployments == 0)
            {
                return;
            }

            // The deadline is fixed once from the injected clock. ISleep and IClock are injected
            // so the wait can be driven without real time passing.
            var stopWaitingAt = clock.GetUtcTime().AddMinutes(UpgradeTaskBlockTimeoutInMinutes);
            while (clock.GetUtcTime() < stopWaitingAt)
            {
                Log.Verbose($"Cannot start this upgrade task yet. There {(runningDeployments == 1 ? "is" : "are")} {runningDeployments} deployment{(runningDeployments == 1 ? "" : "s")} running that cannot be run in conjunction with this task. Please wait...");
                sleep.For(SleepBetweenBlockCheckInMilliseconds);
                runningDeployments = GetRunningDeployments(machineId);
                if (runningDeployments == 0)
                {
                    break;
                }
            }

            // After the loop, the last count decides the outcome. If 2 deployments are still
            // running at the deadline, the message reads "There are 2 deployments running...".
            if (runningDeployments > 0)
            {
                throw new ActivityFailedException($"Failed to start this upgrade task. There {(runningDeployments == 1 ? "is" : "are")} {runningDeployments} deployment{(runningDeployments == 1 ? "" : "s")} running that cannot be run in conjunction with this task.");
            }
        }

        int GetRunningDeployments(string machineId)
        {
            using (var transaction = Store.BeginTransaction(RetriableOperation.Read, $"{nameof(UpgradeTaskController)}.{nameof(GetRunningDeployments)}"))
            {
                // Right now, there isn't a way to define what's the specific target machine for a deployment. For example, a deployment can have multiple environments
                // and each environment can have multiple machines, so we we'll have to affect all deployment based on the machine environment...
                // Alternatively, we limit the check to the variables of the deployment (likely better?)
                var targetedDeployments = transaction
                    .Query<Deployment>()
                    .Where("[Id] IN (SELECT [OwnerId] FROM [VariableSet] WHERE [RelatedDocumentIds] LIKE @relatedMachineId)");
                    
                // Counts ServerTasks named Deploy in Executing or Queued state whose Id matches a
                // targeted deployment's TaskId. The @relatedMachineId parameter used in the
                // deployment subquery is bound here on the combined query. For machine Machines-1
                // the pattern is %|Machines-1|%, where the pipes keep it from also matching
                // Machines-10.
                var runningTasks = transaction.Query<ServerTask>()
                    .InnerJoin(targetedDeployments)
                    .On(f => f.Id, o => o.TaskId)
                    .Where($"[Name] = 'Deploy' AND [State] in ('{TaskState.Executing}','{TaskState.Queued}')")
                    .Parameter("relatedMachineId", $"%|{machineId}|%")
                    .Count();

                return runningTasks;
            }
        }
        
        /// <summary>
        /// All four conditions must hold. An endpoint that is not a TentacleEndpoint counts as
        /// unlocked through the ?? false.
        /// </summary>
        static bool CanPerformUpgrade(Machine m)
        {
            // Just being suggested should mean that an upgrade is possible.
            // Just double-check that the Endpoint actually supports tentacles.

            return m.UpgradeSuggested && m.Endpoint.TentacleUpgradeSupported && !((m.Endpoint as TentacleEndpoint)?.UpgradeLocked ?? false) && m.Health.Status != MachineStatus.Disabled;
        }

        /*
         * Note:
         * Long term we want to keep a pipeline of tasks that need to be done in Octopus on behalf
         * of the spawned task. In the meantime, we obtain a tentacle update account here
         */
        protected override void InvokeWorkerAction(IWorker worker, Machine machine)
        {
            Log.Verbose("Updating Tentacle");

            var variables = new VariableCollection();
            var account = MachineService.GetTentacleUpdateAccount(machine);
            // Any other account type, or no account, adds nothing, and the worker receives an
            // empty variable collection.
            if (account is UsernamePasswordAccount)
            {
                Log.Info($"Using the account {account.Name} to perform the Tentacle upgrade");
                var usernamePasswordDetails = account as UsernamePasswordAccount;
                variables.Add(SpecialVariables.Action.PowerShell.UserName, usernamePasswordDetails.Username);
                variables.Add(SpecialVariables.Action.PowerShell.Password, usernamePasswordDetails.Password);
            }
            
            var targetManifest = new TargetManifest(variables);
            worker.Upgrade(targetManifest);
        }

        protected override string AffectedMachineCountMessage => "{0:n0} machines will be upgraded to the latest Tentacle version.";
        protected override string NoMachinesMessage => "No machines need to be upgraded";
        protected override string ProgressMessage => "{0:n0} of {1:n0} machines upgraded";
        protected override string FatalSummaryMessage => "One or more deployment targets were not upgraded. Please see the output Log for details.";
        protected override string ExceptionMessage => "At least one machine was not successfully upgraded.";
    }
}
