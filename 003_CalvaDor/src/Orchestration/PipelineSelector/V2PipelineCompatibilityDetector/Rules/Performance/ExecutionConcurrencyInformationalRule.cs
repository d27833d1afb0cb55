/*
 * Gathers concurrency figures for a deployment or runbook run and reports them only as
 * information: every return path ends in NoIncompatibilitiesFound.
 * DetectIncompatibilitiesWithV2Pipeline loads the process and splits its resolved steps into
 * batches that run together. It finds the deployment targets that match the steps' roles, the
 * environment, the tenant and the machine-filter variables. From these it estimates the peak
 * number of parallel machines, with and without the action max-parallelism cap, and the number of
 * worker steps. It also adds the licensed task cap, the tenant count for tenanted projects, and
 * the highest values set for the two max-parallelism variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance;

/// <summary>
/// Never returns an incompatibility, so its output only adds information to the caller's result.
/// </summary>
public class ExecutionConcurrencyInformationalRule : IV2PipelineCompatibilityRule
{
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    private readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    private readonly IDeploymentTargetFinder machineFinder;
    private readonly ITaskCapProvider taskCapProvider;
    private readonly BaseTagTesterFactory tagTesterFactory;

    /// <summary>
    /// These are the two variables whose highest values CaptureMaxParallelismInformation reports.
    /// </summary>
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule =
    [
        SpecialVariables.Acquire.MaxParallelism, SpecialVariables.Action.MaxParallelism
    ];

    public ExecutionConcurrencyInformationalRule(
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IDeploymentTargetFinder machineFinder,
        ITaskCapProvider taskCapProvider,
        BaseTagTesterFactory tagTesterFactory)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.projectDocumentStore = projectDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.machineFinder = machineFinder;
        this.taskCapProvider = taskCapProvider;
        this.tagTesterFactory = tagTesterFactory;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // Other task kinds return an empty result, without even the task cap entry.
        if (!serverTask.IsDeployment() && !serverTask.IsRunbookRun())
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // A task without a project also returns an empty result before any store or provider is
        // called.
        if (serverTask.ProjectId == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);

        if (process == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        // Each inner list is a group of steps that start together, and the groups follow each
        // other in process order.
        var stepBatchesGroupedByParallelSteps = GetStepBatchesGroupedByParallelSteps(process);
        // A process with no resolved steps has no batches, and then this is 0.
        var maxNumberOfParallelSteps = stepBatchesGroupedByParallelSteps.Select(x => x.Count).DefaultIfEmpty(0).Max();
        // Example: batch sizes [1, 3, 2] give a maximum of 3 parallel steps and 2 batches that
        // have more than one step.
        var numberOfParallelStepBatches = stepBatchesGroupedByParallelSteps.Count(z => z.Count > 1);

        // Each value may be a comma-separated list of roles. Steps without the property, or with
        // an empty value, add nothing here.
        var allTargetRoles = process
            .GetResolvedSteps()
            .Select(z => z.Properties.TryGetValue("Octopus.Action.TargetRoles", out var roles) ? roles.Value : null)
            .WhereNotNullOrEmpty()
            .ToList();

        // With no tenant on the task, null is passed on to TenantMapper.Map when the target
        // criteria are built.
        var tenant = serverTask.TenantId != null
            ? await tenantDocumentStore.GetAsync(serverTask.TenantId.Value, cancellationToken)
            : null;
        var deploymentVariables = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);
        // If there is no manifest variable set, an empty dictionary is used, so the variable
        // lookups below see no values. CaptureMaxParallelismInformation gets the possibly null set
        // itself and handles null separately.
        var variables = deploymentVariables?.Variables.ToDictionary() ?? new VariableDictionary();

        var deploymentTargets = await GetDeploymentTargetsInvolvedInDeployment(
            allTargetRoles, tenant, variables, serverTask, cancellationToken);

        // This is null when the variable is absent, and then the clamped count equals the
        // unclamped count.
        var maxActionParallelismVariable = variables.GetInt32(SpecialVariables.Action.MaxParallelism);
        var (maxNumberOfParallelMachines, clampedMaxNumberOfParallelMachines, maxNumberOfWorkersNeeded) = 
            CalculateMaxNumberOfParallelMachinesAndWorkers(stepBatchesGroupedByParallelSteps, deploymentTargets, maxActionParallelismVariable);
        // Workers are summed over every roleless step in all batches, not taken as a per-batch
        // peak. Example: 2 roleless steps and 5 matched targets give 7.
        var totalMachines = maxNumberOfWorkersNeeded + deploymentTargets.Count;

        var taskCapRuleInformation = GetTaskCapRuleInformation();
        var tenantCountRuleInformation = await GetTenantCountInformation(serverTask, cancellationToken);
        var ruleInformationToReturn = new List<RuleInformation>
        {
            RuleInformation.Create(
                EEPSFeatures.ConcurrencyData,
                "Maximum number of steps run in parallel (due to 'StartWithPrevious' trigger): {MaxNumberOfParallelSteps}.\nNumber of batches with multiple steps in parallel: {NumberOfParallelStepBatches}.\nMaximum possible number of parallel machines at a time: {MaxNumberOfParallelMachines}. Maximum number of parallel machines at a time, clamped by ActionMaxParallelism of {ActionMaxParallelism}: {ClampedMaxNumberOfParallelMachines}.\nTotal number of machines that could be involved in this process: {TotalMachines}.",
                maxNumberOfParallelSteps,
                numberOfParallelStepBatches,
                maxNumberOfParallelMachines,
                maxActionParallelismVariable?.ToString(),
                clampedMaxNumberOfParallelMachines,
                totalMachines),
            taskCapRuleInformation
        };
        if (tenantCountRuleInformation is not null)
            ruleInformationToReturn.Add(tenantCountRuleInformation);

        // Reads values from every scope of the variable set, not the dictionary used above.
        var maxParallelismInformation = CaptureMaxParallelismInformation(deploymentVariables);
        ruleInformationToReturn.AddRange(maxParallelismInformation);
        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(ruleInformationToReturn);
    }

    /// <summary>
    /// A StartAfterPrevious step closes the current batch and opens a new one. Any other trigger
    /// joins the current batch. Example: A (after previous), B (with previous), C (after previous)
    /// gives [[A, B], [C]]. If the first step is not StartAfterPrevious, it still starts the first
    /// batch.
    /// </summary>
    private static List<List<DeploymentStep>> GetStepBatchesGroupedByParallelSteps(IProcess process)
    {
        var stepBatchesGroupedByParallelSteps = new List<List<DeploymentStep>>();
        var steps = new List<DeploymentStep>();
        foreach (var deploymentStep in process.GetResolvedSteps())
        {
            if (deploymentStep.StartTrigger == DeploymentStepStartTrigger.StartAfterPrevious)
            {
                // Skips the empty batch that would otherwise be added when the first step is
                // StartAfterPrevious.
                if (steps.Count > 0)
                {
                    stepBatchesGroupedByParallelSteps.Add(steps);
                }

                steps = [deploymentStep];
            }
            else
            {
                steps.Add(deploymentStep);
            }
        }

        // The last open batch is never closed inside the loop, so it is added here.
        if (steps.Count > 0)
        {
            stepBatchesGroupedByParallelSteps.Add(steps);
        }

        return stepBatchesGroupedByParallelSteps;
    }

    private async Task<List<DeploymentTarget>> GetDeploymentTargetsInvolvedInDeployment(
        List<string> allTargetRoles,
        Tenant tenant, 
        VariableDictionary deploymentVariables, 
        ServerTask serverTask, 
        CancellationToken cancellationToken)
    {
        // Splits each step's comma-separated roles, trims them and removes duplicates, so that a
        // role shared by several steps is queried once.
        var distinctTargetRoles = allTargetRoles
            .SelectMany(z => z.Split(','))
            .Select(z => z.Trim())
            .Distinct()
            .ToList();

        var specificMachines = deploymentVariables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
        var excludedMachines = deploymentVariables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);
        var deployToDisabledMachines = deploymentVariables.GetFlag(SpecialVariables.Deployment.DeployToDisabledMachines);

        var tenantTags = TenantMapper.Map(tenant);
        // When the task has no environment, an empty environment array is passed. The tenant
        // filter uses the tags mapped from the loaded tenant, or from null.
        var criteria = new DeploymentTargetCriteria()
            .LimitByEnvironments(new[] { serverTask.EnvironmentId }.WhereNotNull().ToArray())
            .LimitByIncludedDeploymentTargetsUnlessEmpty(specificMachines)
            .LimitByExcludedDeploymentTargetsUnlessEmpty(excludedMachines)
            .LimitByEnabledDeploymentTargets(!deployToDisabledMachines)
            .LimitByRoles(distinctTargetRoles)
            .LimitByTenants([tenantTags]);

        var deploymentTargets = await machineFinder.FindAll(criteria, cancellationToken);

        return deploymentTargets;
    }

    /// <summary>
    /// For each batch it adds up the machines of each step, then keeps the highest total over all
    /// batches for both the raw count and the clamped count. A step without roles counts as one
    /// machine and one worker. Example: a batch with a "web" step matching 8 targets plus a
    /// roleless step, with the cap at 5, gives raw 9, clamped 6 and 1 worker.
    /// </summary>
    private static (int maxNumberOfParallelMachines, int clampedMaxNumberOfParallelMachines, int maxNumberOfWorkersNeeded) CalculateMaxNumberOfParallelMachinesAndWorkers(
        List<List<DeploymentStep>> stepBatchesGroupedByParallelSteps,
        List<DeploymentTarget> deploymentTargets,
        int? maxActionParallelismVariable)
    {
        int maxNumberOfParallelMachines = 0;
        int clampedMaxNumberOfParallelMachines = 0;
        int maxNumberOfWorkersNeeded = 0;

        foreach (var stepBatch in stepBatchesGroupedByParallelSteps)
        {
            int parallelMachineCountForBatch = 0;
            int clampedParallelMachineCountForBatch = 0;

            foreach (var deploymentStep in stepBatch)
            {
                var hasTargetRoles = deploymentStep.Properties.TryGetValue("Octopus.Action.TargetRoles", out var roles);

                // A step with no roles is treated as running on a worker rather than on targets.
                if (!hasTargetRoles || string.IsNullOrWhiteSpace(roles?.Value))
                {
                    parallelMachineCountForBatch++;
                    clampedParallelMachineCountForBatch++;
                    maxNumberOfWorkersNeeded++;
                    continue;
                }

                var targetRoles = roles.Value.Split(',').Select(z => z.Trim()).ToList();
                // A target counts once per step even if it matches several of that step's roles.
                // It counts again for each other step in the batch that it matches.
                var machinesInvolved = deploymentTargets.Count(dt => dt.Roles.Intersect(targetRoles).Any());
                // The cap applies per step, not per batch. A variable value of 0 clamps every
                // targeted step to 0.
                var clampedMachinesInvolved = maxActionParallelismVariable.HasValue
                    ? Math.Min(machinesInvolved, maxActionParallelismVariable.Value)
                    : machinesInvolved;

                parallelMachineCountForBatch += machinesInvolved;
                clampedParallelMachineCountForBatch += clampedMachinesInvolved;
            }

            maxNumberOfParallelMachines = Math.Max(maxNumberOfParallelMachines, parallelMachineCountForBatch);
            clampedMaxNumberOfParallelMachines = Math.Max(clampedMaxNumberOfParallelMachines, clampedParallelMachineCountForBatch);
        }

        return (maxNumberOfParallelMachines, clampedMaxNumberOfParallelMachines, maxNumberOfWorkersNeeded);
    }

    private RuleInformation GetTaskCapRuleInformation()
    {
        // Refreshes the cache first so that the reported cap is read right after an update.
        taskCapProvider.RefreshCachedLicensedTaskCap();
        var taskCap = taskCapProvider.GetCachedLicensedTaskCap();

        return RuleInformation.Create(
            EEPSSafetyNets.SafetyNetsHighTaskCap,
            "Task Cap is {TaskCap}",
            taskCap);
    }

    private async Task<RuleInformation?> GetTenantCountInformation(ServerTask serverTask, CancellationToken cancellationToken)
    {
        if (serverTask.ProjectId == null)
            return null;

        var project = await projectDocumentStore.GetOrNullAsync(serverTask.ProjectId.Value, cancellationToken);

        // Projects that are missing or untenanted add no tenant entry.
        if (project == null || project.TenantedDeploymentMode == TenantedDeploymentMode.Untenanted)
            return null;

        // Counts every tenant in the store through the full-table cache, not only the tenants
        // linked to this project.
        var tenantCount = tenantDocumentStore.WithFullTableCache().Query().Count();

        return RuleInformation.Create(
            EEPSFeatures.Tenants,
            "Number of tenants ({TenantCount})",
            tenantCount);
    }

    private List<RuleInformation> CaptureMaxParallelismInformation(VariableSet variables)
    {
        // Without a manifest variable set, neither parallelism entry is added.
        if (variables == null)
            return new List<RuleInformation>();

        var allVariables = variables.AllVariablesRegardlessOfScope();
        var ruleInformation = new List<RuleInformation>();

        // An entry is added for each variable only when HighestIntValue returns a value, using 0
        // as the final argument.
        var acquireParallelism = allVariables.HighestIntValue(SpecialVariables.Acquire.MaxParallelism, variables.Variables, tagTesterFactory, 0);
        if (acquireParallelism is not null)
        {
            ruleInformation.Add(RuleInformation.Create(
                EEPSFeatures.PackageAcquireMaxParallelism,
                "Variable {AcquireMaxParallelism} is set with a max value of {MaxValueSetForTask}",
                SpecialVariables.Acquire.MaxParallelism, acquireParallelism.Value));
        }

        var actionParallelism = allVariables.HighestIntValue(SpecialVariables.Action.MaxParallelism, variables.Variables, tagTesterFactory, 0);
        if (actionParallelism is not null)
        {
            ruleInformation.Add(RuleInformation.Create(
                EEPSFeatures.ActionMaxParallelism,
                "Variable {ActionMaxParallelism} is set with a max value of {MaxValueSetForTask}",
                SpecialVariables.Action.MaxParallelism, actionParallelism.Value));
        }

        return ruleInformation;
    }

    public string RuleName()
    {
        // Returns the class name, so renaming the class changes the reported rule name.
        return nameof(ExecutionConcurrencyInformationalRule);
    }
}
