/*
 * Builds and runs the package retention phase of a deployment step. Create turns the acquisition
 * task plans into retention task plans and wraps each in an idempotent Calamari command for that
 * plan's destination machine. It then wraps each command in an
 * OctoParallelForPackageRetentionExecution entry. Start runs those entries through a new
 * ExecutionsOctoParallel at the parallelism the planner gives this step. Handle passes later
 * messages to that same ExecutionsOctoParallel, so Start must run first or Handle throws. The
 * entry list can come from Create or, for an entity built with a lazy loader, be loaded on first
 * access.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model.PackageRetention;

public class PackageRetentionExecution
{
    /// <summary>
    /// Backing field for the entry list; it stays null until Create's constructor sets it or the
    /// lazy loader fills it.
    /// </summary>
    private List<OctoParallelForPackageRetentionExecution>? octoParallelForPackageRetentionExecutions;

    /// <summary>
    /// Does not set the entry list, so for an entity built here the entries come only through
    /// LazyLoader when the property is first read.
    /// </summary>
    internal PackageRetentionExecution(
        PackageRetentionExecutionId id,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        PlannedStep plannedStep,
        ILazyLoader? lazyLoader = null)
    {
        Id = id;
        ProcessExecutionId = processExecutionId;
        StepExecutionId = stepExecutionId;
        PlannedStep = plannedStep;
        LazyLoader = lazyLoader;
    }

    /// <summary>
    /// Used by Create. The cast on null selects the lazy-loader constructor, because a bare null
    /// could match either constructor's fifth parameter.
    /// </summary>
    private PackageRetentionExecution(
        PackageRetentionExecutionId id,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        PlannedStep plannedStep,
        List<OctoParallelForPackageRetentionExecution> octoParallelForPackageRetentionExecutions)
        : this(id, processExecutionId, stepExecutionId, plannedStep, (ILazyLoader?)null)
    {
        OctoParallelForPackageRetentionExecutions = octoParallelForPackageRetentionExecutions;
    }

    public PackageRetentionExecutionId Id { get; private set; }
    public ProcessExecutionId ProcessExecutionId { get; private set; }
    public StepExecutionId StepExecutionId { get; private set; }
    public PlannedStep PlannedStep { get; private set; }

    public List<OctoParallelForPackageRetentionExecution> OctoParallelForPackageRetentionExecutions
    {
        get
        {
            // Lets the lazy loader fill the backing field before it is read; entities built by
            // Create already hold their list.
            LazyLoader.Load(this, ref octoParallelForPackageRetentionExecutions);
            // A null field is replaced with an empty list and stored, so callers of the getter
            // receive a list rather than null.
            return octoParallelForPackageRetentionExecutions ??= [];
        }
        private set => octoParallelForPackageRetentionExecutions = value;
    }

    /// <summary>
    /// Null until Start assigns it; Handle relies on it being set.
    /// </summary>
    public ExecutionsOctoParallel? OctoParallelForRetention { get; private set; }

    public ILazyLoader? LazyLoader { get; }
    public byte[]? DataVersion { get; private set; }

    public static PackageRetentionExecution Create(
        StepExecutionProps stepExecutionProps,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        PlannedStep plannedStep,
        List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans)
    {
        var plannedPackageRetentionTasks = PackageRetentionTaskPlanner.Create(acquisitionTaskPlans);
        // Takes the first manifest variable whose name matches exactly (case-sensitive). It is
        // null when there is none, and then no feature-toggle variable is added to any command.
        var enabledFeatureToggles = stepExecutionProps.DeploymentPlan.Manifest.Variables.Where(a => a.Name == "OctopusEnabledFeatureToggles").FirstOrDefault();
        // Produces one command and one entry per planned retention task, in the planner's order,
        // carrying each plan's Name and CorrelationId through to the command.
        var octoParallelForPackageRetentionExecutions =
            plannedPackageRetentionTasks
                .Select(planned => new IdempotentCalamariCommand(
                    planned.Name,
                    planned.CorrelationId,
                    planned.WorkItem.DestinationMachine,
                    CreateCalamariExecutionParametersForRetention(planned, enabledFeatureToggles)))
                .ToList()
                .Select(calamariCommand => OctoParallelForPackageRetentionExecution.Create(calamariCommand))
                .ToList();

        // Built without a lazy loader, so the list passed here is what the property returns.
        return new PackageRetentionExecution(
            new PackageRetentionExecutionId(),
            processExecutionId,
            stepExecutionId,
            plannedStep,
            octoParallelForPackageRetentionExecutions
        );
    }

    public async Task<ExecutionOutcome> Start(StepExecutionProps stepExecutionProps, IExecutionCancellation executionCancellation)
    {
        // Start reads the property directly, which never yields null; Handle goes through the
        // OrThrow helper instead.
        var octoParallelProps = new OctoParallelProps<PackageRetentionProps, OctoParallelForPackageRetentionExecution>(
            CreatePackageRetentionProps(stepExecutionProps),
            OctoParallelForPackageRetentionExecutions,
            stepExecutionProps.TaskLogFactory,
            new ParallelSlotProcessor());

        //Note: Idempotent execution means that it Should be safe to apply the max parallelism per machine strategy without worrying about step resume.
        var maxConcurrency = stepExecutionProps.DeploymentPlanner.GetParallelism(PlannedStep);
        // Each Start creates a fresh ExecutionsOctoParallel and replaces any earlier one, so later
        // Handle calls work against the most recent run.
        OctoParallelForRetention = new ExecutionsOctoParallel();
        // With ContinueStartingNewTasks, one failing retention task does not stop the remaining
        // tasks from being started.
        return await OctoParallelForRetention.Start(octoParallelProps, maxConcurrency, OnTaskFailure.ContinueStartingNewTasks, executionCancellation);
    }

    /// <summary>
    /// Rebuilds the props from the current stepExecutionProps on every message instead of keeping
    /// them from Start, so each call sees the caller's latest services and guidance state.
    /// </summary>
    public async Task<ExecutionOutcome> Handle(StepExecutionProps stepExecutionProps, IMessage message, IExecutionCancellation executionCancellation)
    {
        var octoParallelProps = new OctoParallelProps<PackageRetentionProps, OctoParallelForPackageRetentionExecution>(
            CreatePackageRetentionProps(stepExecutionProps),
            GetOctoParallelForPackageRetentionExecutionsOrThrow(),
            stepExecutionProps.TaskLogFactory,
            new ParallelSlotProcessor());

        return await GetExecutionsOctoParallelForRetentionOrThrow().Handle(octoParallelProps, message, executionCancellation);
    }

    private List<OctoParallelForPackageRetentionExecution> GetOctoParallelForPackageRetentionExecutionsOrThrow()
    {
        return OctoParallelForPackageRetentionExecutions ?? throw new InvalidOperationException("Could not get `OctoParallelForPackageRetentionExecutions` has this phase started?");
    }

    private ExecutionsOctoParallel GetExecutionsOctoParallelForRetentionOrThrow()
    {
        return OctoParallelForRetention ?? throw new InvalidOperationException("Could not get `OctoParallelForRetention` has this phase started?");
    }

    /// <summary>
    /// The step execution id comes from this entity, while the process execution id, space id,
    /// services and guidance state come from the supplied stepExecutionProps.
    /// </summary>
    private PackageRetentionProps CreatePackageRetentionProps(StepExecutionProps stepExecutionProps)
    {
        return new PackageRetentionProps(
            stepExecutionProps.DeploymentPlan,
            stepExecutionProps.DeploymentPlanner,
            PlannedStep,
            stepExecutionProps.TaskLogFactory,
            null,
            stepExecutionProps.TransientErrorDetectedHandler,
            stepExecutionProps.Clock,
            stepExecutionProps.ServerTaskId,
            stepExecutionProps.DeploymentPlan.Execution.SpaceId,
            stepExecutionProps.GuidanceInterruptionExecutionFactory,
            stepExecutionProps.RunRetentionStrategyFactory,
            stepExecutionProps.GuidanceState.IsMaintenanceModeEnabled(),
            stepExecutionProps.GuidanceState.GetRelatedTo(),
            stepExecutionProps.ProcessExecutionId,
            StepExecutionId,
            stepExecutionProps.Logger
        );
    }

    /// <summary>
    /// Isolation name shared by every retention command this class builds.
    /// </summary>
    public static readonly string PackageRetentionIsolationName = "PackageRetention";

    /// <summary>
    /// Collects only the retention settings the plan actually has into a fresh VariableCollection.
    /// For example, a required free disk space of 20 becomes the variable value "20". A plan with
    /// no disk-space requirement, no cache policy and no toggle variable yields an empty
    /// collection.
    /// </summary>
    private static CalamariExecutionParameters CreateCalamariExecutionParametersForRetention(Planned<PackageRetentionTaskPlan> planned, VariableDeclaration? enabledFeatureToggles)
    {
        var variables = new VariableCollection();
        // When the value is absent, the variable is left out entirely rather than sent empty.
        if (planned.WorkItem.PackageRetentionPercentFreeDiskSpaceRequired.HasValue)
        {
            variables.Add(SpecialVariables.Calamari.PackageRetentionPercentFreeDiskSpaceRequired, planned.WorkItem.PackageRetentionPercentFreeDiskSpaceRequired.ToString(), false);
        }

        // A present cache policy always adds all five of its values as strings; an absent policy
        // adds none of them.
        if (planned.WorkItem.MachinePackageCacheRetentionPolicy is { } machinePackageCacheRetentionPolicy)
        {
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionStrategy, machinePackageCacheRetentionPolicy.Strategy.ToString(), false);
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionQuantityOfPackagesToKeep, machinePackageCacheRetentionPolicy.QuantityOfPackagesToKeep.ToString(), false);
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionPackageUnit, machinePackageCacheRetentionPolicy.PackageUnit.ToString(), false);
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionQuantityOfVersionsToKeep, machinePackageCacheRetentionPolicy.QuantityOfVersionsToKeep.ToString(), false);
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionVersionUnit, machinePackageCacheRetentionPolicy.VersionUnit.ToString(), false);
        }

        if (enabledFeatureToggles != null)
        {
            // Copies the manifest's toggle declaration as it is, so Calamari sees the same name
            // and value as the deployment.
            variables.Add(enabledFeatureToggles);
        }

        // Runs the PerformPackageRetention command on the standard Calamari flavour with no
        // platform constraint and empty package and file collections, so the command depends only
        // on the variables built above.
        return new CalamariExecutionParameters(
            CalamariFlavours.CalamariStandard,
            KnownCalamariCommands.PerformPackageRetention,
            [],
            new CalamariNoPlatformConstraint(),
            [],
            [],
            variables,
            PackageRetentionIsolationName,
            null,
            // As in the first engine's retention run: no isolation, the isolation name alone serialises it.
            ScriptIsolationLevel.NoIsolation
        );
    }
}
