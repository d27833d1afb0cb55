/*
 * Wraps one planned step and action of a deployment plan and gives handlers access to that
 * action's manifest data, variables and acquired packages. Each variable method looks the action
 * up in the plan's process by its id, then passes it with an optional machine to the plan's
 * manifest. Output variables flow back into that same manifest. Packages come from the plan's
 * shared state, keyed by action id and, for staged packages, by machine id.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.Deploy
{
    public class ActionCommand
    {
        static readonly ILog log = Log.Octopus();
        /// <summary>
        /// Source of the deployment, process, manifest and acquired packages; the properties below
        /// read through it on each access rather than caching anything.
        /// </summary>
        readonly DeploymentPlan plan;

        public ActionCommand(PlannedStep step, PlannedAction action, DeploymentPlan plan)
        {
            this.plan = plan;
            Step = step;
            Action = action;
        }

        public PlannedStep Step { get; }
        public PlannedAction Action { get; }

        public Deployment Deployment => plan.Deployment;
        DeploymentProcess Process => plan.Process;
        DeploymentManifest DeploymentManifest => plan.Manifest;
        AcquiredPackageMap AcquiredPackages => plan.State.AcquiredPackages;
        
        /// <summary>
        /// Besides returning the target manifest, logs at verbose level each variable name that the
        /// manifest finds both on the step template and in the project or variable sets.
        /// </summary>
        public TargetManifest GetTargetManifest(Machine machine = null)
        {
            var action = Process.FindAction(Action.ActionId);
            var returnValue = DeploymentManifest.GetTargetManifest(action, machine);
            var duplicateVariableNames = DeploymentManifest.GetDuplicateVariableNames(action, machine);
            LogDuplicateVariableNames(action.Name, duplicateVariableNames);

            return returnValue;
        }

        public VariableCollection GetVariables(Machine machine = null)
        {
            var action = Process.FindAction(Action.ActionId);
            return DeploymentManifest.GetTargetVariables(action, machine);
        }

        public VariableDictionary EvaluateVariables(Machine machine = null)
        {
            var action = Process.FindAction(Action.ActionId);
            return DeploymentManifest.GetVariableDefinitions(action, machine);
        }

        /// <summary>
        /// Records the action's output variables first, then asks the manifest to refresh the
        /// action-evaluated variables, for the given machine or for none.
        /// </summary>
        public void StoreOutputVariables(IDictionary<string, string> output, Machine machine = null)
        {
            log.Verbose("Updating manifest with output variables");
            
            var action = Process.FindAction(Action.ActionId);
            DeploymentManifest.UpdateWithOutputVariables(action, output, machine);

            log.Verbose("Updating manifest with action evaluated variables");
            
            DeploymentManifest.UpdateWithActionEvaluatedVariables(action, machine);
        }

        public void ReplaceGlobalVariable(string name, string value, bool isSensitive = false)
        {
            DeploymentManifest.ReplaceGlobalVariable(name, value, isSensitive);
        }

        /// <summary>
        /// Needs a non-null machine, because its Id keys the retention request; the policy set name
        /// comes from the variables evaluated for that machine and is passed as a one-item list.
        /// </summary>
        public void PlanRetentionPolicy(Machine machine)
        {
            log.Verbose("Planning retention policy");

            var variables = EvaluateVariables(machine);
            var set = variables.Get(SpecialVariables.RetentionPolicySet);
            plan.RetentionRequired(machine.Id, new List<string> {set});
        }

        public StoredPackage GetServerPackage()
        {
            return AcquiredPackages.GetPackageForServer(Action.ActionId);
        }

        public StagedPackage GetStagedPackage(Machine machine)
        {
            return AcquiredPackages.GetPackageForMachine(Action.ActionId, machine.Id);
        }

        static void LogDuplicateVariableNames(string stepName, IEnumerable<string> duplicateVariableNames)
        {
            foreach (var variableName in duplicateVariableNames)
            {
                log.Verbose($"You have a duplicate variable '{variableName}' between the Step Template used in the '{stepName}' step and your Project or Variable Sets in use. " +
                            "Be aware that the latter will prevail over the values entered on the step.");
            }
        }
    }
}
