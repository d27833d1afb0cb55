/*
 * Health-checks the deployment targets that match a step's roles, then rewrites the deployment's
 * machine variables from the result. Execute evaluates the step variables once and passes them to
 * two phases. PerformCheck uses the step's type and error-handling settings to pick one of four
 * service checks, then runs it over every target in parallel. UpdateMachinesInDeployment reloads
 * the targets and adjusts the included, automatically excluded and per-role machine variables. A
 * failed check throws out of Execute, so the check must succeed before any variable changes, and
 * both phases load their targets through GetPossibleMachines in a fresh store transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Deploy.Manifest;
using CalvaDor.Orchestration.Health;
using CalvaDor.Orchestration.Tags;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.HealthCheck
{
    public class HealthCheckActionHandler : IServerActionHandler
    {
        private readonly IRelationalStore store;
        /// <summary>
        /// Task context handed to the parallel loop in RunAction.
        /// </summary>
        private readonly ITaskContext task;
        private readonly IHealthCheckService healthCheckService;
        private readonly IMachineVariableCollector machineVariableCollector;
        private readonly IMachineProxyLoader machineProxyLoader;
        private readonly ILog log = Log.Octopus();

        public HealthCheckActionHandler(IRelationalStore store,
                                        ITaskContext task,
                                        IHealthCheckService healthCheckService,
                                        IMachineVariableCollector machineVariableCollector,
                                        IMachineProxyLoader machineProxyLoader)
        {
            this.store = store;
            this.task = task;
            this.healthCheckService = healthCheckService;
            this.machineVariableCollector = machineVariableCollector;
            this.machineProxyLoader = machineProxyLoader;
        }

        public void Execute(ActionCommand command)
        {
            // Evaluated once so the check and the variable updates read the same values; changes
            // are written through command.ReplaceGlobalVariable, not into this dictionary.
            var variables = command.EvaluateVariables();

            // Runs first; if the check reports a failure, RunAction throws and no machine
            // variables are rewritten.
            PerformCheck(variables, command.Deployment);
            UpdateMachinesInDeployment(variables, command);
        }

        void PerformCheck(Octostache.VariableDictionary variables, Deployment deployment)
        {
            var type = variables.Get(SpecialVariables.Action.HealthCheck.Type);
            var errorHandling = variables.Get(SpecialVariables.Action.HealthCheck.ErrorHandling);
            var roles = variables.GetStrings(SpecialVariables.Action.TargetRoles);

            // Errors count as warnings only when the setting equals the TreatAsWarning name
            // exactly; any other value selects the TreatingExceptionsAsErrors variants.
            var treatErrorsAsWarnings = errorHandling.Equals(DeploymentStepProperties.HealthCheckErrorHandling.TreatAsWarning.ToString());

            // Type is compared with the enum names Full and ConnectionOnly by exact,
            // case-sensitive match; any other string ends in InvalidOperationException.
            if (type.Equals(DeploymentStepProperties.HealthCheckType.Full.ToString()))
            {
                log.Info("Performing a full health check");
                var action = treatErrorsAsWarnings 
                        ? new Action<Machine>(healthCheckService.PerformHealthCheckTreatingExceptionsAsWarnings)
                        : new Action<Machine>(healthCheckService.PerformHealthCheckTreatingExceptionsAsErrors);

                RunAction(action, deployment, roles);
            }
            else if (type.Equals(DeploymentStepProperties.HealthCheckType.ConnectionOnly.ToString()))
            {
                var action = treatErrorsAsWarnings 
                        ? new Action<Machine>(healthCheckService.PerformConnectivityCheckTreatingExceptionsAsWarnings)
                        : new Action<Machine>(healthCheckService.PerformConnectivityCheckTreatingExceptionsAsErrors);

                log.Info("Performing a connection check");
                RunAction(action, deployment, roles);
            }
            else
            {
                throw new InvalidOperationException($"Could not determine the type of health check to run ({type}).");
            }
        }

        void RunAction(Action<Machine> action, Deployment deployment, IReadOnlyCollection<string> roles)
        {
            // Loads the matching targets, labels each as a planned item and runs the chosen check
            // on them under the mixed-task parallelism limit; the outcome is then read from the
            // service's ResultRecorder instead of from a return value.
            OctoParallel.ForEach(GetMachinePlans(GetPossibleMachines(deployment, roles).ToList()), MaxParallelism.DefaultForMixedTasks, action, task);
            if (!healthCheckService.ResultRecorder.WasSuccessful())
                throw new ActivityFailedException("The health check failed. One or more deployment targets were not available.");
        }

        void UpdateMachinesInDeployment(Octostache.VariableDictionary variables, ActionCommand command)
        {
            var deployment = command.Deployment;

            var roles = variables.GetStrings(SpecialVariables.Action.TargetRoles);
            // Loads the targets again in a new transaction, so the updates work from machines as
            // stored after the check ran, not from the list used for the check.
            var machines = GetPossibleMachines(deployment, roles);

            // When new machines must not join, the list is narrowed to machines the deployment
            // already involves, so UpdateIncludedMachines normally finds nothing new.
            if (!ShouldIncludeNewMachinesInDeployment(variables))
            {
                machines = machines.FilterByMachinesAlreadyInvolvedInADeployment(variables);
            }

            UpdateMachineVariables(variables, command, machines.ToList());
        }

        void UpdateMachineVariables(
            Octostache.VariableDictionary variables, 
            ActionCommand command, 
            ICollection<Machine> machines)
        {
            // Order matters: all three read the original evaluated variables, and
            // UpdateReIncludedMachines writes AutomaticallyExcludedMachines last.
            UpdateIncludedMachines(variables, command, machines);
            UpdateExcludedMachines(variables, command, machines);
            UpdateReIncludedMachines(variables, command, machines);

            // Role variables are rebuilt from every loaded machine whatever its health status, and
            // each one replaces the global variable of the same name.
            var machinesInRole = machineVariableCollector.CollectMachineByRoleVariables(machines);

            foreach (var variableName in machinesInRole.GetNames())
            {
                command.ReplaceGlobalVariable(variableName, machinesInRole.Get(variableName));
            }
        }

        void UpdateIncludedMachines(
            Octostache.VariableDictionary variables,
            ActionCommand command,
            ICollection<Machine> machines)
        {
            var includedMachineIds = variables.GetStrings(SpecialVariables.Deployment.Machines);
            // A machine is new when its Id is missing from the comma-separated Deployment.Machines
            // list.
            var newMachines = machines.Where(m => !includedMachineIds.Contains(m.Id)).ToList();
            var shouldIncludeNewMachines = ShouldIncludeNewMachinesInDeployment(variables);

            // Inclusion is off yet new machines were found, meaning the filter in
            // UpdateMachinesInDeployment did not remove them; this is logged as an error and the
            // list is left unchanged.
            if (newMachines.Any() && !shouldIncludeNewMachines)
            {
                log.Error(
                    $"Did not expect new machines to be included in the deployment but found the following: {newMachines.ToCommaDelimitedNames()}");
                return;
            }

            if (!shouldIncludeNewMachines)
            {
                log.Info("This step has been configured not to include new machines in the deployment.");
                return;
            }

            if (!newMachines.Any())
            {
                log.Verbose("Did not find any new machines to include in the deployment.");
                return;
            }

            log.Info($"Found new machines to include in the deployment: {newMachines.ToCommaDelimitedNames()}");

            // New ids are appended after the existing ones: Machines-1,Machines-2 plus new
            // Machines-3 gives Machines-1,Machines-2,Machines-3.
            var machinesIdsIncludedInDeployment =
                (variables.GetStrings(SpecialVariables.Deployment.Machines)).Concat(newMachines.Select(m => m.Id));
            command.ReplaceGlobalVariable(SpecialVariables.Deployment.Machines,
                string.Join(",", machinesIdsIncludedInDeployment));
        }

        void UpdateExcludedMachines(
            Octostache.VariableDictionary variables,
            ActionCommand command,
            ICollection<Machine> machines)
        {
            var nonHealthyMachineIds = machines.Where(machine => machine.HasHealthStatusOfUnavailable()).Select(machine => machine.Id);
            var currentlyExcludedMachineIds = variables.GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines);

            // Only unavailable machines not already listed count as newly excluded, so existing
            // exclusions are not duplicated.
            var newlyExcludedMachineIds = nonHealthyMachineIds.Except(currentlyExcludedMachineIds).ToList();

            if (!newlyExcludedMachineIds.Any())
            {
                log.Info("No machines have been excluded as a result of the health check.");
                return;
            }

            var newlyExcludedMachines = machines.Where(m => newlyExcludedMachineIds.Contains(m.Id));

            log.Info($"Excluding machines from the deployment: {newlyExcludedMachines.ToCommaDelimitedNames()}");

            // Example: with Machines-1 excluded and both Machines-1 and Machines-4 unavailable,
            // only Machines-4 is new and Machines-1,Machines-4 is written.
            var allExcludedMachinesIds = currentlyExcludedMachineIds.Concat(newlyExcludedMachineIds);
            command.ReplaceGlobalVariable(
                SpecialVariables.Deployment.AutomaticallyExcludedMachines, 
                string.Join(",", allExcludedMachinesIds));
        }

        void UpdateReIncludedMachines(
            Octostache.VariableDictionary variables,
            ActionCommand command,
            IEnumerable<Machine> machines)
        {
            var excludedMachineIds = variables.GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines);
            // A machine is re-included when it is in the excluded list but no longer has the
            // unavailable status.
            var reIncludedMachines = machines.Where(machine => machine.HasHealthStatusOfUnavailable() == false)
                                             .Where(machine => excludedMachineIds.Contains(machine.Id))
                                             .ToList();

            // With nothing to re-include, the variable is left as UpdateExcludedMachines wrote it.
            if (!reIncludedMachines.Any()) return;

            log.Info($"Including the previously excluded machines in the deployment: {reIncludedMachines.ToCommaDelimitedNames()}");
            // Example: excluded Machines-1,Machines-2, with Machines-1 now available and
            // Machines-3 unavailable, becomes Machines-2 and then Machines-2,Machines-3; ids of
            // excluded machines outside the loaded list stay.
            excludedMachineIds.RemoveAll(id => reIncludedMachines.Any(machine => machine.Id == id));
            // Adding the currently unavailable machines keeps the exclusions
            // UpdateExcludedMachines made, because this write replaces that variable using the
            // same original list.
            excludedMachineIds.AddRange(machines.Where(machine => machine.HasHealthStatusOfUnavailable())
                                                .Select(machine => machine.Id)
                                                .Except(excludedMachineIds)
                                                .ToList());
            command.ReplaceGlobalVariable(
                SpecialVariables.Deployment.AutomaticallyExcludedMachines,
                string.Join(",", excludedMachineIds));
        }

        static bool ShouldIncludeNewMachinesInDeployment(Octostache.VariableDictionary variables)
        {
            // Only the exact value Yes enables inclusion of new machines; anything else, or no value, means no.
            return string.Equals(variables.Get(SpecialVariables.Action.HealthCheck.IncludeMachinesInDeployment), DeploymentStepProperties.HealthCheckIncludeMachinesInDeployment.Yes.ToString());
        }

        static IEnumerable<Planned<Machine>> GetMachinePlans(IEnumerable<Machine> availableMachines)
        {
            // Each machine becomes a planned item named "Check deployment target: " followed by
            // the machine name, which labels its check.
            return availableMachines
                    .Select(m => new {m, name = "Check deployment target: " + m.Name})
                    .Select(a => Planned.Create(a.m, a.name));
        }

        IEnumerable<Machine> GetPossibleMachines(Deployment deployment, IEnumerable<string> roles)
        {
            // Delete and Select are marked retriable, and the transaction name combines the class
            // and method names.
            using (var tx = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(HealthCheckActionHandler)}.{nameof(GetPossibleMachines)}"))
            {
                var environment = tx.Load<DeploymentEnvironment>(deployment.EnvironmentId);

                // Tenant is loaded only for tenanted deployments; untenanted ones give the tag
                // tester a null tenant.
                Tenant tenant = deployment.TenantId == null ? null : tx.Load<Tenant>(deployment.TenantId);
                var tagTester = new TenantTagTester(tenant);

                try
                {
                    var allMachinesInDeployment = DeploymentFactory.DetermineMachines(tx, environment, deployment, tagTester, tenant, new ReferenceCollection(roles), true);
                    machineProxyLoader.LoadEndpointProxies(allMachinesInDeployment, tx);
                    // Parses as (style == None) == false, so targets whose endpoint has no
                    // communication style are dropped from both the checks and the variable
                    // updates.
                    return allMachinesInDeployment.Where(machine => (machine.Endpoint.CommunicationStyle == CommunicationStyle.None == false));
                }
                catch (DeploymentCreationFailedException dcex)
                {
                    // If the deployment's machines cannot be determined, the message is logged at
                    // verbose level and an empty list returned, so no machine is checked and no
                    // variable gains ids.
                    log.Verbose(dcex.Message);

                    return Enumerable.Empty<Machine>();
                }
            }
        }
    }
}
