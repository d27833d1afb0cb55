/*
 * Runs a deployment step that health-checks the targets chosen for a deployment and then refreshes
 * which machines the rest of the deployment uses. Execute evaluates the step's variables once and
 * calls PerformCheck. PerformCheck resolves candidate machines, checks each one in parallel
 * through a per-target provider, and gathers the outcomes in a HealthResultCollator. Any
 * unsuccessful result throws, which skips the update phase. Otherwise UpdateMachinesInDeployment
 * repeats the lookup, may narrow it to machines already in the deployment, rewrites the
 * machine-list variables on both the dictionary and the command, merges role and machine-scoped
 * variables, and persists the manifest variables in a unit of work.
 */
using Octopus.Core.Features.Tags;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Policies;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;
using DeploymentStepProperties = Octopus.Core.Resources.DeploymentStepProperties;
using HealthCheckType = Octopus.Core.Model.Policies.HealthCheckType;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck
{
    public class HealthCheckActionHandler : IServerActionHandler
    {
        /// <summary>
        /// Cancellation token of the whole server task, taken from ITaskContext at construction;
        /// the parallel check loop in RunAction is driven by this token rather than by the token
        /// passed to Execute.
        /// </summary>
        readonly CancellationToken serverTaskCancellationToken;
        readonly IMachineVariableCollector machineVariableCollector;
        readonly IHealthCheckCore healthCheckCore;
        readonly TagTesterFactory tagTesterFactory;
        readonly ITaskLogFactory taskLogFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ITaskLogStack taskLogStack;
        readonly IMachineHealthProviderFactory healthProviderFactory;

        public HealthCheckActionHandler(ITaskContext task, IMachineVariableCollector machineVariableCollector, IHealthCheckCore healthCheckCore, TagTesterFactory tagTesterFactory, ITaskLogFactory taskLogFactory, IUnitOfWorkExecutor unitOfWorkExecutor, ITaskLogStack taskLogStack, IMachineHealthProviderFactory healthProviderFactory)
        {
            serverTaskCancellationToken = task.CancellationToken;
            this.machineVariableCollector = machineVariableCollector;
            this.healthCheckCore = healthCheckCore;
            this.tagTesterFactory = tagTesterFactory;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.taskLogStack = taskLogStack;
            this.healthProviderFactory = healthProviderFactory;
        }
        
        public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // One evaluated dictionary is built here and passed to both phases, so values written
            // by UpdateMachineVariables land in the same dictionary the check read from.
            var variables = command.EvaluateVariables(tagTesterFactory);
            // A fresh collator per execution; every parallel check adds its status to it, and
            // RunAction asks it for the overall verdict.
            var healthResultCollator = new HealthResultCollator();

            await PerformCheck(variables, command.Deployment, taskLog, healthResultCollator, cancellationToken);

            // Reached only after PerformCheck returns; a failed check throws
            // ActivityFailedException from RunAction, and the machine variables are then left
            // unchanged.
            await UpdateMachinesInDeployment(variables, command, taskLog, cancellationToken);
        }

        /// <summary>
        /// Pairs the policy-level check type with the wording used in the "Performing a ... check"
        /// log line.
        /// </summary>
        record HealthCheckProperties(HealthCheckType healthCheckType, string checkTypeMessage);

        /// <summary>
        /// Compares the step's string with the string forms of the two DeploymentStepProperties
        /// values, exactly and case-sensitively. The full health check value yields RunScript with
        /// "full health", and the connection test value yields OnlyConnectivity with "connection".
        /// Any other value, including one that differs only in letter case, throws.
        /// </summary>
        static HealthCheckProperties ParseToHealthCheckProperties(string healthCheckTypeString)
        {
            if (healthCheckTypeString.Equals(DeploymentStepProperties.HealthCheckType.FullHealthCheck.ToString()))
                return new HealthCheckProperties(HealthCheckType.RunScript, "full health");
            
            if (healthCheckTypeString.Equals(DeploymentStepProperties.HealthCheckType.ConnectionTest.ToString()))
                return new HealthCheckProperties(HealthCheckType.OnlyConnectivity, "connection");
            
            throw new InvalidOperationException($"Could not determine the type of health check to run ({healthCheckTypeString}).");
        }

        async Task PerformCheck(VariableDictionary variables, IExecution deployment, ITaskLog taskLog, IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
        {
            // The type is parsed before any machine is looked up, so an unrecognised type fails
            // the step without touching any target.
            var healthCheckType = ParseToHealthCheckProperties(variables.Get(SpecialVariables.Action.HealthCheck.Type));
            var errorHandling = variables.Get(SpecialVariables.Action.HealthCheck.ErrorHandling);
            var roles = variables.GetStrings(SpecialVariables.Action.TargetRoles);

            // Only the exact "TreatExceptionsAsWarnings" value makes failures warnings; every other value fails on
            // exception.
            var exceptionHandling = errorHandling.Equals(DeploymentStepProperties.HealthCheckErrorHandling.TreatExceptionsAsWarnings.ToString()) ? ExceptionHandling.TreatExceptionsAsWarnings : ExceptionHandling.TreatExceptionsAsErrors;

            // For the full health option this logs "Performing a full health check".
            taskLog.Info($"Performing a {healthCheckType.checkTypeMessage} check");

            // The lambda captures the parsed type, the exception handling and the collator, so
            // RunAction stays generic over what is done to each target.
            await RunAction((deploymentTarget, ct) => PerformHealthCheck(deploymentTarget, exceptionHandling, healthCheckType.healthCheckType, healthResultCollator, ct), variables, deployment, roles, taskLog, healthResultCollator, cancellationToken);
        }

        async Task RunAction(Func<DeploymentTarget, CancellationToken, Task> action, VariableDictionary variables, IExecution deployment, IReadOnlyCollection<string> roles, ITaskLog taskLog, IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
        {
            var specificMachinesToUse = variables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
            var excludedMachinesToUse = variables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);

            // Tenant, environment, the specific and excluded machine lists and the roles are all
            // handed to GetPossibleMachines, which decides the candidates.
            var machines = (await healthCheckCore.GetPossibleMachines(deployment.TenantId, deployment.EnvironmentId, specificMachinesToUse, excludedMachinesToUse, roles, cancellationToken)).ToList();
            
            // Planning gives each machine a work item and a correlation id, which is used below
            // for log scoping.
            var plannedMachines = healthCheckCore.GetMachinePlans(machines, taskLog);

            // Checks run concurrently up to MaxParallelism.DefaultForMixedTasks, and the collator
            // is written to from these concurrent callbacks.
            await plannedMachines.ForEach(MaxParallelism.DefaultForMixedTasks, async (x, ct) =>
                {
                    // Groups this target's log output under the plan's correlation id until the
                    // callback ends and the scope is disposed.
                    using var machineTaskLogScope = taskLogStack.BeginScope(x.CorrelationId);
                    await action(x.WorkItem, ct);
                },
                taskLogFactory,
                serverTaskCancellationToken
            );
            
            // Evaluated only after the parallel loop has finished; one unavailable target is
            // enough to fail the whole step.
            if (!healthResultCollator.WasSuccessful())
            {
                throw new ActivityFailedException("The health check failed. One or more deployment targets were not available.");
            }
        }

        async Task PerformHealthCheck(DeploymentTarget deploymentTarget, ExceptionHandling exceptionHandling, HealthCheckType healthCheckType, IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
        {
            var provider = healthProviderFactory.Get(deploymentTarget);

            // The provider both runs a check of the requested type and stores the result, applying
            // the chosen exception handling.
            var newHealthStatus = await provider.PerformHealthCheckWithHealthCheckTypeAndSaveResult(deploymentTarget, healthCheckType, cancellationToken, exceptionHandling);
            
            healthResultCollator.Add(newHealthStatus);
        }

        /// <summary>
        /// Looks the machines up again with the same tenant, environment, role and
        /// specific/excluded filters instead of reusing the list from the check.
        /// </summary>
        async Task UpdateMachinesInDeployment(VariableDictionary variables, ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var deployment = command.Deployment;

            var roles = variables.GetStrings(SpecialVariables.Action.TargetRoles);
            var specificMachinesToUse = variables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
            var excludedMachinesToUse = variables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);
            var machines = await healthCheckCore.GetPossibleMachines(deployment.TenantId, deployment.EnvironmentId, specificMachinesToUse, excludedMachinesToUse, roles, cancellationToken);

            // When new machines are not to be included, the list is cut down to those already
            // involved in the deployment, according to the variables.
            if (!healthCheckCore.ShouldIncludeNewMachinesInDeployment(variables))
            {
                machines = healthCheckCore.FilterByMachinesAlreadyInvolvedInADeployment(machines, variables);
            }

            await UpdateMachineVariables(variables, command, machines.ToList(), taskLog, cancellationToken);
        }

        async Task UpdateMachineVariables(VariableDictionary variables, ActionCommand command, ICollection<DeploymentTarget> machines, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Writes each value twice: into the local dictionary, which the next Update call
            // receives, and into the command's global variables, which are persisted at the end.
            void AssignKeyValue(string key, string value)
            {
                variables[key] = value;
                command.ReplaceGlobalVariable(key, value);
            }

            // The three updates run in this order on the shared variables, so each sees the
            // machine lists written by the earlier ones. Ids are joined with commas, so
            // "Machines-1" and "Machines-2" become "Machines-1,Machines-2".
            healthCheckCore.UpdateIncludedMachines(
                variables,
                machines,
                machineIds => AssignKeyValue(SpecialVariables.Deployment.Machines, string.Join(",", machineIds)),
                taskLog);
            // The excluded and re-included updates each take two callbacks: one sets the
            // automatically excluded list and the other sets the deployment's machine list.
            healthCheckCore.UpdateExcludedMachines(
                variables,
                machines,
                machineIds => AssignKeyValue(SpecialVariables.Deployment.AutomaticallyExcludedMachines, string.Join(",", machineIds)),
                machineIds => AssignKeyValue(SpecialVariables.Deployment.Machines, string.Join(",", machineIds)),
                taskLog);
            healthCheckCore.UpdateReIncludedMachines(
                variables,
                machines,
                machineIds => AssignKeyValue(SpecialVariables.Deployment.AutomaticallyExcludedMachines, string.Join(",", machineIds)),
                machineIds => AssignKeyValue(SpecialVariables.Deployment.Machines, string.Join(",", machineIds)),
                taskLog);

            // Role-based and then machine-scoped variables are computed from the final machines
            // collection and replaced on the command after the machine lists are set.
            var machineRoleVariables = machineVariableCollector.CollectMachineByRoleVariables(machines);
            command.ReplaceGlobalVariables(machineRoleVariables);

            var machineScopedVariables = await machineVariableCollector.CollectMachineScopedVariables(machines, command.Deployment.EnvironmentId, cancellationToken);
            
            command.ReplaceGlobalVariables(machineScopedVariables);

            // Persisting comes last, inside its own unit of work, so the stored manifest holds
            // every replacement made above.
            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IOctopusDbContextProvider>(async (queryExecutor, dbContextProvider, ct) =>
            {
                var dbContext = await dbContextProvider.GetAsync(ct);

                await command.PersistManifestVariables(queryExecutor, dbContext, ct);
            }, cancellationToken, nameof(UpdateMachineVariables));
        }
    }
}
