/*
 * Gathers concurrency statistics for a deployment or runbook run and attaches them as information
 * to a result that never reports an incompatibility. It loads the task's process and groups its
 * resolved steps into batches that run together. It collects the target roles the steps name and
 * looks up the deployment targets those roles select, filtered by the task's environment, its
 * tenant and the machine include/exclude variables. It then walks the batches to find the largest
 * machine count any batch could hit at once, with and without the max-parallelism variable
 * applied. Steps with no target roles count as one machine each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentTargets;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables.Special;
using Octostache;
using ExistingItemsOptions = CalvaDor.Orchestration.ServerTasks.Deploy.ExistingItemsOptions;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Performance;

/// <summary>
/// Reports how many machines are involved in a deployment and how parallelized that will be depending on machine/worker target and step parallelisation settings.
/// </summary>
public class ExecutionConcurrencyCompatibilityRule : IV2PipelineCompatibilityRule
{
    /// <summary>
    /// Supplies the process and the manifest variable set for the task; either may come back null.
    /// </summary>
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    private readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    private readonly IDeploymentTargetFinder machineFinder;

    public ExecutionConcurrencyCompatibilityRule(
        ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IDeploymentTargetFinder machineFinder)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.tenantDocumentStore = tenantDocumentStore;
        this.machineFinder = machineFinder;
    }

    /// <summary>
    /// Every path returns NoIncompatibilitiesFound. Tasks that are not deployments or runbook runs,
    /// or that have no project or no process, return it with no information attached.
    /// </summary>
    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var isDeploymentOrRunbookRun = serverTask.IsDeployment() || serverTask.IsRunbookRun();
        if (!isDeploymentOrRunbookRun)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        if (serverTask.ProjectId == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var deploymentProcess = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        if (deploymentProcess == null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        var stepBatchesGroupedByParallelSteps = GetStepBatchesGroupedByParallelSteps(deploymentProcess);
        // DefaultIfEmpty(0) keeps Max from throwing on a process with no steps. For batches of
        // sizes 2, 3 and 1, this gives 3 as the maximum and 2 as the number of batches with more
        // than one step.
        var maxNumberOfParallelSteps = stepBatchesGroupedByParallelSteps.Select(x => x.Count).DefaultIfEmpty(0).Max();
        var numberOfParallelStepBatches = stepBatchesGroupedByParallelSteps.Count(z => z.Count > 1);

        // Raw TargetRoles property values, one per step that has them. A value may still hold a
        // comma-separated list, which the target lookup splits and dedupes.
        var allTargetRoles = deploymentProcess.GetResolvedSteps()
            .Select(z => z.Properties.TryGetValue("Octopus.Action.TargetRoles", out var targetRoles) ? targetRoles.Value : null)
            .WhereNotNullOrEmpty()
            .ToList();

        Tenant? tenant = null;
        if (serverTask.TenantId != null)
        {
            tenant = await tenantDocumentStore.GetAsync(serverTask.TenantId.Value, cancellationToken);
        }

        var manifestVariableSet = await compatibilityDetectorServerTaskDataProvider.GetManifestVariableSet(serverTask, cancellationToken);

        // A missing manifest falls back to an empty dictionary, so the machine, disabled-target
        // and parallelism lookups below see no values.
        var deploymentVariables = manifestVariableSet?.Variables.ToDictionary() ?? new VariableDictionary();

        var deploymentTargetsInvolvedInDeployment =
            await GetDeploymentTargetsInvolvedInDeployment(allTargetRoles, tenant, deploymentVariables, serverTask, cancellationToken);

        // Null when the variable is absent; in that case per-step machine counts are not clamped.
        var globalParallelismThreshold = deploymentVariables.GetInt32(SpecialVariables.Action.MaxParallelism);

        var (maxNumberOfParallelMachines, maxNumberOfParallelMachinesClampedByMaxParallelismVariable, classicTargetStepCount) = CalculateMaxNumberOfParallelMachinesAndWorkers(
            stepBatchesGroupedByParallelSteps, deploymentTargetsInvolvedInDeployment,
            globalParallelismThreshold);

        // Steps without target roles each count as one machine, added to the number of targets
        // found. For example, 2 such steps and 12 matched targets give 14.
        var totalMachinesCount = classicTargetStepCount + deploymentTargetsInvolvedInDeployment.Count;
        var information = RuleInformation.Create(
            EEPSFeatures.ConcurrencyData,
            $"Maximum number of steps run in parallel (due to 'StartWithPrevious' trigger): {{MaxNumberOfParallelSteps}}.\n" +
            $"Number of batches with multiple steps in parallel: {{NumberOfParallelStepBatches}}.\n" +
            $"Maximum possible number of parallel machines at a time: {{MaxNumberOfParallelMachines}}. " +
            $"Maximum number of parallel machines at a time, clamped by ActionMaxParallelism of {{ActionMaxParallelism}}: {{ClampedMaxNumberOfParallelMachines}}.\n" +
            $"Total number of machines that could be involved in this process: {{TotalMachines}}.",
            maxNumberOfParallelSteps,
            numberOfParallelStepBatches,
            maxNumberOfParallelMachines,
            globalParallelismThreshold?.ToString(),
            maxNumberOfParallelMachinesClampedByMaxParallelismVariable,
            totalMachinesCount);

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound(information);
    }

    /// <summary>
    /// Batch steps by StartWithPrevious trigger, e.g. the below process would display as 3 batches:
    /// 2 parallel steps, 3 parallel steps and then 1 non-parallel step.
    /// S1 StartFresh
    /// S2 StartWithPrevious
    /// S3 StartFresh
    /// S4 StartWithPrevious
    /// S5 StartWithPrevious
    /// S6 StartFresh
    /// </summary>
    private static List<List<DeploymentStep>> GetStepBatchesGroupedByParallelSteps(IProcess process)
    {
        var steps = new List<List<DeploymentStep>>();
        var currentBatch = new List<DeploymentStep>();
        foreach (var step in process.GetResolvedSteps())
        {
            // Only StartAfterPrevious opens a new batch and any other trigger joins the current
            // one. A first step with another trigger therefore lands in the initial empty batch
            // instead of being dropped.
            if (step.StartTrigger == DeploymentStepStartTrigger.StartAfterPrevious)
            {
                // Starting a new batch as this step is not being run in conjunction with the previous step
                if (currentBatch.Count > 0)
                {
                    // Flushes the previous batch only when it holds steps, so no empty batch is
                    // ever recorded.
                    steps.Add(currentBatch);
                }

                currentBatch = new List<DeploymentStep>(1) { step };
            }
            else
            {
                // Adding to the current batch as this step is being run in parallel with the previous step
                currentBatch.Add(step);
            }
        }

        // Flushes the last batch; a process with no resolved steps yields an empty list.
        if (currentBatch.Count > 0)
        {
            steps.Add(currentBatch);
        }

        return steps;
    }

    private async Task<List<DeploymentTarget>> GetDeploymentTargetsInvolvedInDeployment(
        List<string> allTargetRoles,
        Tenant? tenant,
        VariableDictionary deploymentVariables,
        ServerTask serverTask,
        CancellationToken cancellationToken)
    {
        // Target roles could be comma separated, we need to flatten these and dedupe them
        var individualTargetRoles = allTargetRoles.SelectMany(z => z.Split(',')).Select(z => z.Trim()).Distinct().ToList();

        // The machine include and exclude lists and the disabled-target flag come from the
        // deployment variables, so a task scoped to specific machines narrows the target count
        // reported.
        var specificMachineNames = deploymentVariables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
        var excludedMachineNames = deploymentVariables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);
        var deployToDisabledMachines = deploymentVariables.GetFlag(SpecialVariables.Deployment.DeployToDisabledMachines);
        var tenantTags = tenant.Map();

        // The environment filter gets an empty array when the task has no environment id.
        // Enabled-only filtering applies unless deploying to disabled machines is flagged. Roles
        // are the union across all steps, so a target matching any step's role is included.
        var deploymentTargetCriteria = new DeploymentTargetCriteria()
            .LimitByEnvironments(new[] { serverTask.EnvironmentId }.WhereNotNull().ToArray())
            .LimitByIncludedDeploymentTargetsUnlessEmpty(specificMachineNames, ExistingItemsOptions.Union)
            .LimitByExcludedDeploymentTargetsUnlessEmpty(excludedMachineNames)
            .LimitByEnabledDeploymentTargets(!deployToDisabledMachines)
            .LimitByRoles(individualTargetRoles)
            .LimitByTenants([tenantTags]);

        var machines = await machineFinder.FindAll(deploymentTargetCriteria, cancellationToken);
        return machines;
    }

    /// <summary>
    /// Calculate cumulative number of parallel machines based on the classic agent roles filter on the steps
    /// </summary>
    private static (int maxNumberOfParallelMachines, int maxNumberOfParallelMachinesClampedByMaxParallelismVariable, int classicTargetStepCount)
        CalculateMaxNumberOfParallelMachinesAndWorkers(
            List<List<DeploymentStep>> stepBatchesGroupedByParallelSteps,
            List<DeploymentTarget> deploymentTargets,
            int? maxActionParallelismVariable)
    {
        // All three totals start at zero, so a process with no batches reports zeros.
        var maxNumberOfParallelMachines = 0;
        var maxNumberOfParallelMachinesClampedByMaxParallelismVariable = 0;
        var classicTargetStepCount = 0;

        // For each parallelization step, check how many deployment targets this would hit
        foreach (var stepBatch in stepBatchesGroupedByParallelSteps)
        {
            var parallelStepsMachinesTotal = 0;
            var parallelStepsMachinesClampedTotal = 0;

            foreach (var step in stepBatch)
            {
                // A step with no TargetRoles value, or only whitespace, counts as one machine in
                // both totals and bumps classicTargetStepCount. That count accumulates across all
                // batches rather than per batch.
                if (!step.Properties.TryGetValue("Octopus.Action.TargetRoles", out var targetRolesPropertyValue) || string.IsNullOrWhiteSpace(targetRolesPropertyValue?.Value))
                {
                    parallelStepsMachinesTotal += 1;
                    parallelStepsMachinesClampedTotal += 1;
                    classicTargetStepCount += 1;
                    continue;
                }

                var targetRoles = targetRolesPropertyValue.Value.Split(',').Select(z => z.Trim()).ToList();

                // Counts the targets that share at least one of the step's roles. Intersect uses
                // default string equality, so role matching is case-sensitive.
                var targetsForStep = deploymentTargets.Where(dt => dt.Roles.Intersect(targetRoles).Any()).Count();
                // Each step is clamped on its own before summing. With a max parallelism of 4,
                // steps hitting 10 and 3 targets plus one role-less step give 14 unclamped and 8
                // clamped (4 + 3 + 1).
                var limitedByDefaultTargetParallelism = maxActionParallelismVariable == null ? targetsForStep : Math.Min(targetsForStep, maxActionParallelismVariable.Value);

                parallelStepsMachinesTotal += targetsForStep;
                parallelStepsMachinesClampedTotal += limitedByDefaultTargetParallelism;
            }

            // Keeps the largest batch totals. The two maxima are tracked separately and can come
            // from different batches: a batch of 10 clamped to 4 against a batch of 6 gives 10 and
            // 6.
            maxNumberOfParallelMachines = Math.Max(maxNumberOfParallelMachines, parallelStepsMachinesTotal);
            maxNumberOfParallelMachinesClampedByMaxParallelismVariable = Math.Max(maxNumberOfParallelMachinesClampedByMaxParallelismVariable, parallelStepsMachinesClampedTotal);
        }

        return (maxNumberOfParallelMachines, maxNumberOfParallelMachinesClampedByMaxParallelismVariable, classicTargetStepCount);
    }

    /// <summary>
    /// Returns the class name as the rule identifier.
    /// </summary>
    public string RuleName()
    {
        return nameof(ExecutionConcurrencyCompatibilityRule);
    }
}
