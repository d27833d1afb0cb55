/*
 * Recomputes which deployment targets take part in the current action, writes the result into
 * variables, and then hands over to a subclass through OnMachineVariableUpdate. StartInternal runs
 * the update inside KnownExecutionError.TryCatchAsync and returns a failed outcome on any captured
 * error, without calling the subclass. The health check core picks candidate machines from the
 * tenant, environment, specific and excluded machine names and target roles, and optionally
 * narrows them to machines already involved in the deployment. Machine lists are written to both
 * the evaluated variables and the command's global variables, and then role-based and
 * machine-scoped variables are replaced in the command. The execution is meant to finish in Start,
 * so HandleInternal throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Variables.Special;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octostache;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class UpdateMachinesInDeploymentExecution : CompletableGenericExecution<DispatcherExecutionProps>
    {
        /// <summary>
        /// Subclass hook, reached only after the machine update succeeded.
        /// </summary>
        protected abstract Task<ExecutionOutcome> OnMachineVariableUpdate(DispatcherExecutionProps props, IExecutionCancellation executionCancellation);

        protected UpdateMachinesInDeploymentExecution(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; protected set; }

        protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
        {
            // Errors from the update are captured as a KnownExecutionError and turned into a
            // failed outcome instead of propagating.
            var error = await KnownExecutionError.TryCatchAsync(async ec => { await UpdateMachinesInDeployment(props, ec); }, executionCancellation);

            if (error != null)
            {
                return ExecutionOutcome.Failed(error);
            }

            return await OnMachineVariableUpdate(props, executionCancellation);
        }

        protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            // Because the method is async, this exception reaches the caller through the returned
            // task.
            throw new NotSupportedException("This execution should complete immediately and therefore not need to handle messages.");
        }

        private async Task UpdateMachinesInDeployment(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
        {
            var variables = props.EvaluateVariables();
            var command = props.ActionCommand;
            var taskLog = props.TaskLogForActionAndTarget;

            var deployment = command.Deployment;
            var targetRoles = variables.GetStrings(SpecialVariables.Action.TargetRoles);

            var specificMachinesNames = variables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
            var excludedMachinesNames = variables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);

            var healthCheckCore = props.StepExecutionProps.HealthCheckCore;
            var machines = await healthCheckCore.GetPossibleMachines(deployment.TenantId, deployment.EnvironmentId, specificMachinesNames, excludedMachinesNames, targetRoles, executionCancellation.OperationCancellationToken);
            // When new machines should not join the deployment, the candidates are reduced to
            // those already involved in it.
            if (!healthCheckCore.ShouldIncludeNewMachinesInDeployment(variables))
            {
                machines = healthCheckCore.FilterByMachinesAlreadyInvolvedInADeployment(machines, variables);
            }

            // Materialised once because the same collection is passed to several HealthCheckCore
            // calls and to the variable collector.
            await UpdateMachineVariables(props, variables, command, machines.ToList(), taskLog, executionCancellation);
        }

        private async Task UpdateMachineVariables(DispatcherExecutionProps props, VariableDictionary variables, ActionCommand command, ICollection<DeploymentTarget> machines, ITaskLog taskLog, IExecutionCancellation executionCancellation)
        {
            await Task.CompletedTask;
            var healthCheckCore = props.StepExecutionProps.HealthCheckCore;

            // Writes to both stores, so later Update calls that read the local dictionary and
            // later users of the command see the same value.
            void SetVariable(string key, string value)
            {
                variables[key] = value;
                command.ReplaceGlobalVariable(key, value);
            }

            // The three updates run in order, and each may rewrite the machines variable. Because
            // SetVariable updates the dictionary in place, each call sees what the earlier ones
            // wrote. Ids are comma-joined, so ["A","B"] becomes "A,B".
            healthCheckCore.UpdateIncludedMachines(variables, machines, machineIds => SetVariable(SpecialVariables.Deployment.Machines, string.Join(",", machineIds)), taskLog);
            healthCheckCore.UpdateExcludedMachines(variables, machines, machineIds => SetVariable(SpecialVariables.Deployment.AutomaticallyExcludedMachines, string.Join(",", machineIds)), machineIds => SetVariable(SpecialVariables.Deployment.Machines, string.Join(",", machineIds)), taskLog);
            healthCheckCore.UpdateReIncludedMachines(variables, machines, machineIds => SetVariable(SpecialVariables.Deployment.AutomaticallyExcludedMachines, string.Join(",", machineIds)), machineIds => SetVariable(SpecialVariables.Deployment.Machines, string.Join(",", machineIds)), taskLog);

            var collector = props.StepExecutionProps.MachineVariableCollector;
            // Role-based and machine-scoped variables are collected for the same final machine
            // list and replace the command's global variables after the machine lists are set.
            var machineRoleVariables = collector.CollectMachineByRoleVariables(machines);
            command.ReplaceGlobalVariables(machineRoleVariables);

            var machineScopedVariables = await collector.CollectMachineScopedVariables(machines, command.Deployment.EnvironmentId, executionCancellation.OperationCancellationToken);
            command.ReplaceGlobalVariables(machineScopedVariables);
        }
    }
}
