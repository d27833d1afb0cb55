/*
 * Provides shared logic for service message orchestrators that act on a deployment target: it
 * checks that an environment allows dynamic infrastructure, health checks a target and turns the
 * outcome into variable changes. RunHealthCheck only does work when the frozen health check toggle
 * is enabled, and then delegates to RunHealthCheckFrozen. That method pairs environments with
 * tenants, finds the matching machines, checks them in parallel and writes healthy machine ids and
 * machine variables both into the passed manifest collection and into a
 * ScriptOutputActionProcessResult. When a manifest variable set id is supplied, the accumulated
 * result is then applied to the stored variable set inside a unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Variables;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using static Octopus.Core.Resources.DeploymentStepProperties;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessages;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    /// <summary>
    /// Subclasses get database access through the base class's UnitOfWorkExecutor; the injected
    /// services here are used only by the health check path.
    /// </summary>
    public abstract class DeploymentTargetServiceMessageOrchestratorBase : ServiceMessageOrchestratorBase
    {
        readonly IHealthCheckCore healthCheckCore;
        readonly IMachineService machineService;
        readonly IMachineVariableCollector machineVariableCollector;
        readonly ITaskLogFactory taskLogFactory;
        readonly ITaskLogStack taskLogStack;
        readonly IMachineHealthProviderFactory healthProviderFactory;

        protected DeploymentTargetServiceMessageOrchestratorBase(
            IHealthCheckCore healthCheckCore,
            IMachineService machineService,
            IMachineVariableCollector machineVariableCollector,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLogStack taskLogStack,
            IMachineHealthProviderFactory healthProviderFactory)
            : base(unitOfWorkExecutor)
        {
            this.healthCheckCore = healthCheckCore;
            this.machineService = machineService;
            this.machineVariableCollector = machineVariableCollector;
            this.taskLogFactory = taskLogFactory;
            this.taskLogStack = taskLogStack;
            this.healthProviderFactory = healthProviderFactory;
        }

        /// <summary>
        /// Reads the environment id variable, which may hold an id or a name, and throws a plain
        /// Exception naming the environment when it is missing or does not allow dynamic
        /// infrastructure.
        /// </summary>
        protected async Task ValidateEnvironmentSupportsDynamicInfrastructure(VariableDictionary variableDictionary, CancellationToken cancellationToken)
        {
            if (!await EnvironmentSupportsDynamicInfrastructureAsync(
                    variableDictionary[SpecialVariables.Environment.Id],
                    cancellationToken)
                )
            {
                throw new Exception($"{variableDictionary[SpecialVariables.Environment.Name]} environment is not configured to allow dynamic infrastructure");
            }
        }
        
        /// <summary>
        /// Runs in its own unit of work; FilterByIdOrName accepts either form, and the first match
        /// or null is passed on.
        /// </summary>
        protected Task<bool> EnvironmentSupportsDynamicInfrastructureAsync(string environmentId, CancellationToken cancellationToken)
            => UnitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                var environment = await queryExecutor.Query<DeploymentEnvironmentBase>()
                    .FilterByIdOrName(environmentId)
                    .FirstOrDefaultAsync(ct);

                return EnvironmentSupportsDynamicInfrastructure(environment);
            }, cancellationToken, nameof(EnvironmentSupportsDynamicInfrastructureAsync));

        /// <summary>
        /// The null-conditional makes a missing environment yield null, and the comparison with
        /// true maps that to false.
        /// </summary>
        static bool EnvironmentSupportsDynamicInfrastructure(DeploymentEnvironmentBase? environment)
            => environment?.AllowDynamicInfrastructure == true;

        /// <summary>
        /// Runs the health check, delegating to the frozen implementation when the feature toggle is on.
        /// </summary>
        protected async Task<ScriptOutputActionProcessResult> RunHealthCheck(DeploymentTarget machine, VariableCollection targetManifestVariables,
            string[] environmentIdOrNames, string[] tenantIdOrNames, ITaskLog taskLog,
            DeploymentConnectivityPolicy executionConnectivityPolicy, 
            string? manifestVariableSetId, 
            IHealthResultCollator healthResultCollator, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // The toggle is constructed on every call, so its state is read each time a health
            // check runs.
            if (new UseFrozenHealthCheckInServiceMessageProcessingFeatureToggle().IsEnabled)
            {
                return await RunHealthCheckFrozen(
                    machine, 
                    targetManifestVariables, 
                    environmentIdOrNames, 
                    tenantIdOrNames,
                    taskLog, 
                    executionConnectivityPolicy,
                    manifestVariableSetId,
                    healthResultCollator, 
                    cancellationToken);
            }

            // When the feature toggle flag is disabled, return an empty result.
            return new ScriptOutputActionProcessResult();
        }

        /// <summary>
        /// Mutates targetManifestVariables in place and also records every change in the returned
        /// result, so the caller can replay the same changes elsewhere.
        /// </summary>
        protected async Task<ScriptOutputActionProcessResult> RunHealthCheckFrozen(DeploymentTarget machine, VariableCollection targetManifestVariables,
            string[] environmentIdOrNames, string[] tenantIdOrNames, ITaskLog taskLog, 
            DeploymentConnectivityPolicy executionConnectivityPolicy,
            string? manifestVariableSetId,
            IHealthResultCollator healthResultCollator, 
            CancellationToken cancellationToken)
        {
            var scriptActionProcessResult = new ScriptOutputActionProcessResult();

            // This declaration is added before the dictionary is built below, so
            // UpdateIncludedMachines sees the IncludeCheckedMachines setting.
            var includeMachinesInDeploymentDeclaration = new VariableDeclaration(
                SpecialVariables.Action.HealthCheck.IncludeMachinesInDeployment,
                HealthCheckIncludeMachinesInDeployment.IncludeCheckedMachines.ToString());
            scriptActionProcessResult.TargetManifestVariablesToAddOrReplace.Add(includeMachinesInDeploymentDeclaration);
            targetManifestVariables.AddOrReplace(includeMachinesInDeploymentDeclaration);

            // The dictionary is a snapshot taken at this point; later changes go to
            // targetManifestVariables and the result, not to this dictionary.
            var variableDictionary = targetManifestVariables.ToDictionary();

            var tenantIds = await GetTenantIds(tenantIdOrNames, cancellationToken);
            var environmentIds = await GetEnvironmentIds(environmentIdOrNames, cancellationToken);

            // Limits the machine lookup to this one target.
            var specificMachineIds = new ReferenceCollection(machine.Id);

            // Pairs every environment with every tenant input string, or with a single null tenant
            // when no tenant ids resolved; for example environments E1, E2 and tenants T1 give
            // (E1,T1) and (E2,T1). The raw tenantIdOrNames strings are paired, not the resolved
            // ids, and Distinct removes repeated pairs because anonymous types compare by value.
            var tenantEnvironments = environmentIds
                .SelectMany(e => tenantIds.Any() ? tenantIdOrNames : new string[] { null! }, (e, t) => new[] { e.Value, t })
                .Select(p => new { Environment = p[0].ToDeploymentEnvironmentId(), Tenant = p[1].ToTenantId() })
                .Distinct();

            // Holds machine ids already handled for an earlier environment and tenant pair, so the
            // same machine is not checked twice.
            var machinesChecked = new HashSet<string>();

            foreach (var tenantEnvironment in tenantEnvironments)
            {
                // Filters by this machine's id and its roles, with an empty collection for the
                // other filter.
                var possibleMachines = (await healthCheckCore.GetPossibleMachines(
                    tenantEnvironment.Tenant,
                    tenantEnvironment.Environment,
                    specificMachineIds,
                    [],
                    machine.Roles,
                    cancellationToken)).ToList();

                possibleMachines = possibleMachines.Where(x => !machinesChecked.Contains(x.Id)).ToList();

                if (possibleMachines.Any())
                {
                    // Plans come from the still-unchecked machines; only the first plan's work
                    // item decides the exception handling below.
                    var machinePlans = healthCheckCore.GetMachinePlans(possibleMachines, taskLog).ToList();

                    // If this machine can be skipped during deployment, we want uses of this step to skip deployment when
                    // the machine is offline. Keeping this for backwards-compatibility.
                    var canMachineBeSkippedDuringDeployment = await machineService.CanMachineBeSkippedDuringDeployment(machinePlans.First().WorkItem, executionConnectivityPolicy, cancellationToken);
                    // Skippable machines have health check exceptions reported as warnings;
                    // otherwise they are reported as errors.
                    var exceptionHandling = canMachineBeSkippedDuringDeployment ? ExceptionHandling.TreatExceptionsAsWarnings : ExceptionHandling.TreatExceptionsAsErrors;

                    var healthCheckResults = new List<IMachineHealthSummary>();

                    // Each plan runs in a child scope, and after a failing task new tasks keep
                    // starting, so every machine gets checked.
                    await OctoParallel.ForEach(machinePlans, MaxParallelism.DefaultForMixedTasks, async (target, ct) =>
                    {
                        // Scoping the log by the plan's correlation id groups each machine's
                        // health check output under that machine.
                        using var machineTaskLogScope = taskLogStack.BeginScope(target.CorrelationId);

                        var healthResult = await healthProviderFactory.Get(target.WorkItem).PerformHealthCheckWithMachinePolicyAndSaveResult(
                            target.WorkItem,
                            cancellationToken,
                            exceptionHandling);

                        healthResultCollator.Add(healthResult);

                        // The lambdas run concurrently and List is not thread-safe, so additions
                        // are serialised with a lock.
                        lock (healthCheckResults)
                        {
                            healthCheckResults.Add(healthResult);
                        }
                    }, taskLogFactory, cancellationToken, OctoParallel.OnTaskFailure.ContinueStartingNewTasks, executeInChildScope: true);

                    // Machines with warnings count as healthy for deployment.
                    var healthyResults = healthCheckResults.Where(x => x.State == MachineStatus.Healthy || x.State == MachineStatus.HasWarnings).ToArray();
                    // Everything not in the healthy array counts as unhealthy, including states
                    // other than the two above.
                    var unhealthyResults = healthCheckResults.Except(healthyResults);

                    var healthyMachineIds = healthyResults.Select(x => x.MachineId);
                    // Results carry a typed machine id while machines carry a string id, so each
                    // machine id is converted before comparing.
                    var healthyMachines = possibleMachines.Where(m => healthyMachineIds.Contains(MachineIdExtensionMethods.ToMachineId(m.Id))).ToArray();

                    if (healthyMachines.Any())
                    {
                        // The callback receives the included machine ids and joins them with
                        // commas, for example Machines-1 and Machines-2 become
                        // "Machines-1,Machines-2".
                        healthCheckCore.UpdateIncludedMachines(variableDictionary, healthyMachines,
                            val => {
                                // Machine IDs
                                var machineIds = val.ToList();
                                var machineIdsString = string.Join(",", machineIds);
                                var decl = new VariableDeclaration(
                                    SpecialVariables.Deployment.Machines,
                                    machineIdsString
                                );
                                // The same declaration is queued as a comma-separated append for
                                // both the global and the manifest variables, and applied to the
                                // local manifest with the distinct-append updater.
                                scriptActionProcessResult.GlobalCommaSeperatedVariablesToAppend.Add(decl);
                                scriptActionProcessResult.TargetManifestCommaSeperatedVariablesToAppend.Add(decl);
                                targetManifestVariables.AddOrUpdate(decl, ScriptOutputActionProcessResultExtensionMethods.AppendDistinctCommaSeperatedValues(decl));
                            }, taskLog);

                        // Variables|MachineRoles as list
                        var machineRoleVars = machineVariableCollector.CollectMachineByRoleVariables(healthyMachines);
                        // Role-based machine variables are collected from healthy machines only.
                        scriptActionProcessResult.GlobalVariablesToAddOrReplace.AddRange(machineRoleVars);

                        // Variables|Machine...
                        var machineVariables = await machineVariableCollector.CollectMachineScopedVariables(healthyMachines, tenantEnvironment.Environment, cancellationToken);
                        scriptActionProcessResult.GlobalVariablesToAddOrReplace.AddRange(machineVariables);

                        // Marks every possible machine of this pair as checked, healthy or not,
                        // but only when at least one was healthy; if none were, they stay unmarked
                        // and a later pair may check them again.
                        foreach (var healthyMachine in possibleMachines)
                        {
                            machinesChecked.Add(healthyMachine.Id);
                        }
                    }

                    foreach (var unhealthyResult in unhealthyResults)
                    {
                        // Single throws when no machine, or more than one, matches the result's
                        // id.
                        var targetMachine = possibleMachines.Single(m => m.Id.ToMachineId() == unhealthyResult.MachineId);
                        var failureMessage = $"{targetMachine.Name}({targetMachine.Id}) is unable to be contacted, with status {unhealthyResult.State}.";

                        // This is quite complex.
                        // The rationale:
                        // * If the machine can be skipped during a deployment, what does that mean for the health check that's determining which machines are healthy?
                        // * If at least on machine succeeds, should we ignore the machines in error?
                        //    * If all machines in the current environment are unhealthy, and this machine can be skipped, then we should display a warning in case the
                        //      user has done this by accident.
                        //    * If there is at least one healthy machine and this machine can be skipped, display a warning just in case the user didn't mean to make
                        //      this one skippable.
                        // * When ExceptionHandling is set to throw, the task will fail _after_ all machines have been checked.
                        if (canMachineBeSkippedDuringDeployment)
                        {
                            taskLog.Warn(failureMessage);
                        }
                        else
                        {
                            // The first unhealthy result for a machine that cannot be skipped ends
                            // the method, so remaining results and pairs are not processed and the
                            // manifest update below does not run.
                            taskLog.Error(failureMessage);
                            throw new Exception($"Health check failed: {failureMessage}");
                        }
                    }
                }
            }

            // Without a manifest variable set id the result is only returned, not persisted.
            if (manifestVariableSetId is not null)
            {
                await UpdateManifestWithNewlyAddedDeploymentTarget(scriptActionProcessResult, manifestVariableSetId!, cancellationToken);
            }

            return scriptActionProcessResult;
        }

        /// <summary>
        /// Instance convenience that supplies this orchestrator's own unit of work executor.
        /// </summary>
        public async Task UpdateManifestWithNewlyAddedDeploymentTarget(
            ScriptOutputActionProcessResult scriptOutputActionProcessResult, 
            string manifestVariableSetId, 
            CancellationToken cancellationToken)
            => await UpdateManifestWithNewlyAddedDeploymentTarget(UnitOfWorkExecutor, scriptOutputActionProcessResult, manifestVariableSetId, cancellationToken);

        /// <summary>
        /// Because parts of the health check logic appends information to the Manifest, we need to update the manifest with that info.
        /// </summary>
        public static Task UpdateManifestWithNewlyAddedDeploymentTarget(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ScriptOutputActionProcessResult scriptOutputActionProcessResult,
            string manifestVariableSetId,
            CancellationToken cancellationToken)
        {
            // Runs in one unit of work so the read, change and update of the variable set happen
            // together.
            return unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, IOctopusDbContextProvider dbContextProvider, CancellationToken ct) =>
            {
                var dbContext = await dbContextProvider.GetAsync(ct);
                // Looks up the set by its database id; when it is not found the method returns
                // without changing anything.
                var variableSet = await dbContext.FindAsync<VariableSet>(new object[] { new VariableSetDatabaseId(manifestVariableSetId) }, cancellationToken);

                if (variableSet is not null)
                {
                    // Copies the stored variables into a collection, applies the result's
                    // additions, replacements and appends to it, then replaces the set's variables
                    // wholesale before marking it for update.
                    var variableCollection = variableSet.Variables.ToVariableCollection();
                    scriptOutputActionProcessResult.ApplyToVariableSetVariableCollection(variableCollection);
                    variableSet.ReplaceAllVariables(variableCollection);

                    queryExecutor.Update(variableSet);
                }
            }, cancellationToken, nameof(UpdateManifestWithNewlyAddedDeploymentTarget));
        }
    }
}
