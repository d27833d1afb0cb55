/*
 * Health-checks one deployment target that appeared during a deployment and reports, as a
 * ScriptOutputActionProcessResult, the variable changes later steps need. RunHealthCheck loads the
 * target through a unit of work, builds its machine plan, and chooses warning or error handling
 * from whether the connectivity policy lets the target be skipped. The check runs through
 * OctoParallel, and each summary also goes to the caller's collator. An Online target has its id
 * appended to the Machines variable and its machine variables collected; any other state is logged
 * as a warning, or as an error that is thrown when the target cannot be skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Core.Persistence;
using static Octopus.Core.Resources.DeploymentStepProperties;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

public class HealthCheckerForNewDynamicInfrastructure
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IHealthCheckCore healthCheckCore;
    readonly IMachineService machineService;
    readonly IMachineHealthProviderFactory healthProviderFactory;
    readonly ITaskLogFactory taskLogFactory;
    readonly ITaskLogStack taskLogStack;
    readonly IMachineVariableCollector machineVariableCollector;

    public HealthCheckerForNewDynamicInfrastructure(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IHealthCheckCore healthCheckCore,
        IMachineService machineService,
        ITaskLogFactory taskLogFactory,
        ITaskLogStack taskLogStack,
        IMachineHealthProviderFactory healthProviderFactory,
        IMachineVariableCollector machineVariableCollector)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.healthCheckCore = healthCheckCore;
        this.machineService = machineService;
        this.healthProviderFactory = healthProviderFactory;
        this.taskLogFactory = taskLogFactory;
        this.taskLogStack = taskLogStack;
        this.machineVariableCollector = machineVariableCollector;
    }

    /// <summary>
    /// Both returns the result and changes targetManifestVariables in place, so the caller's
    /// collection already holds the include-machines and Machines changes while the result carries
    /// them to other destinations through ScriptOutputActionProcessResultExtensionMethods.
    /// </summary>
    public async Task<ScriptOutputActionProcessResult> RunHealthCheck(
        string machineId,
        VariableCollection targetManifestVariables,
        ITaskLog taskLog,
        DeploymentConnectivityPolicy executionConnectivityPolicy,
        string manifestVariableSetId,
        IHealthResultCollator healthResultCollator,
        CancellationToken cancellationToken)
    {
        var scriptActionProcessResult = new ScriptOutputActionProcessResult();

        //this means any succeeding steps won't attempt to healthcheck this machine again in the case any conditions have changed.
        var includedMachinesVariable = new VariableDeclaration(
            SpecialVariables.Action.HealthCheck.IncludeMachinesInDeployment,
            HealthCheckIncludeMachinesInDeployment.IncludeCheckedMachines.ToString());

        // The variable is set before the target is looked up, so even when the target is missing
        // the returned result still carries it.
        scriptActionProcessResult.TargetManifestVariablesToAddOrReplace.Add(includedMachinesVariable);
        targetManifestVariables.AddOrReplace(includedMachinesVariable);

        // Snapshot taken after the AddOrReplace above; it feeds UpdateIncludedMachines and
        // supplies the environment id for the async variable collection.
        var variables = targetManifestVariables.ToDictionary();

        var machine = await FindDeploymentTarget(machineId, cancellationToken);
        // A missing target is not an error here: the method returns without a health check and
        // without touching the Machines variable.
        if (machine == null)
        {
            return scriptActionProcessResult;
        }

        var machinePlans = healthCheckCore.GetMachinePlans(new List<DeploymentTarget> { machine }, taskLog).ToList();

        // Only one target was passed in, so the first plan is the one that matters; this skip
        // decision governs both how exceptions from the check are treated and whether a non-Online
        // result throws below.
        var canMachineBeSkippedDuringDeployment = await machineService.CanMachineBeSkippedDuringDeployment(machinePlans.First().WorkItem, executionConnectivityPolicy, cancellationToken);
        var exceptionHandling = canMachineBeSkippedDuringDeployment ? ExceptionHandling.TreatExceptionsAsWarnings : ExceptionHandling.TreatExceptionsAsErrors;

        var healthCheckResults = new List<IMachineHealthSummary>();
        await OctoParallel.ForEach(
            machinePlans, MaxParallelism.DefaultForMixedTasks,
            async (target, ct) =>
            {
                // Scopes log output written during this target's check to its correlation id.
                using var machineTaskLogScope = taskLogStack.BeginScope(target.CorrelationId);
                var healthCheckResult = await healthProviderFactory.Get(target.WorkItem)
                    .PerformHealthCheckWithMachinePolicyAndSaveResult(target.WorkItem, cancellationToken, exceptionHandling);
                healthResultCollator.Add(healthCheckResult);
                // The delegate may run for several plans at once, so the shared list is guarded.
                lock (healthCheckResults)
                {
                    healthCheckResults.Add(healthCheckResult);
                }
            },
            taskLogFactory,
            cancellationToken,
            OctoParallel.OnTaskFailure.ContinueStartingNewTasks,
            true);

        // A single target was checked, so its summary is the first entry.
        var healthCheckResult = healthCheckResults.First();

        // Only Online machines are included; every other state goes to warn or
        // fail.
        if (healthCheckResult.State is MachineStatus.Online)
        {
            // When the callback gets ids Machines-1 and Machines-2 it builds
            // "Machines-1,Machines-2", queues it for appending to both the global and target
            // manifest Machines variables, and merges it straight into targetManifestVariables; an
            // existing "Machines-2,Machines-3" becomes "Machines-2,Machines-3,Machines-1".
            healthCheckCore.UpdateIncludedMachines(variables,
                new List<DeploymentTarget> { machine },
                (machineIds) =>
                {
                    // We need to make sure to handle both the Machines variable (Global) and the machine scoped Machines variable.
                    var machineIdList = machineIds.ToList();
                    var csvMachineIds = string.Join(",", machineIdList);

                    var variable = new VariableDeclaration(SpecialVariables.Deployment.Machines,
                        csvMachineIds);

                    scriptActionProcessResult.GlobalCommaSeperatedVariablesToAppend.Add(variable);
                    scriptActionProcessResult.TargetManifestCommaSeperatedVariablesToAppend.Add(variable);

                    targetManifestVariables.AddOrUpdate(variable,
                        ScriptOutputActionProcessResultExtensionMethods.AppendDistinctCommaSeperatedValues(variable));
                },
                taskLog);

            // Add in any variables from Machine Variables (static variables)
            var staticVariables = machineVariableCollector.CollectMachineByRoleVariables(new List<DeploymentTarget> { machine });
            // Static per-role machine variables are queued as whole-variable replacements on the
            // global scope.
            scriptActionProcessResult.GlobalVariablesToAddOrReplace.AddRange(staticVariables);

            // Add in any variables that require async initialization e.g EKS/AKS variables
            var environmentId = variables[SpecialVariables.Environment.Id].ToDeploymentEnvironmentId();
            // Uses the environment id from the manifest snapshot to collect variables whose values
            // need async lookups.
            var additionalVariables = await machineVariableCollector.CollectMachineScopedVariables(new List<DeploymentTarget> { machine }, environmentId, cancellationToken);
            scriptActionProcessResult.GlobalVariablesToAddOrReplace.AddRange(additionalVariables);
        }
        else
        {
            var message =
                $"{machine.Name}({machine.Id}) is unable to be contacted, with status {healthCheckResult.State}.";

            // A skippable target only produces a warning and the deployment goes on with the
            // result built so far; otherwise the error is logged and the exception stops this
            // step.
            if (canMachineBeSkippedDuringDeployment)
            {
                taskLog.Warn(message);
            }
            else
            {
                taskLog.Error(message);
                throw new Exception("Health check failed: " + message);
            }
        }

        return scriptActionProcessResult;
    }

    /// <summary>
    /// Reads the target inside its own unit of work; the caller treats a null result as a target
    /// that does not exist.
    /// </summary>
    private async Task<DeploymentTarget> FindDeploymentTarget(
        string? machineId,
        CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute(
            async (IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, CancellationToken ct) =>
            {
                return await deploymentTargetDocumentStore.GetOrNullAsync(machineId!, ct);
            }, cancellationToken);
    }
}
