/*
 * Describes package cache retention as data instead of running it. Each retention work item
 * produced by PackageRetentionTaskPlanner from the acquisition plans becomes an
 * IdempotentCalamariCommand addressed to its destination machine. The commands are returned inside
 * a RunPackageRetentionSideEffect together with the process and step execution ids and the
 * parallelism, and another component carries them out. The Calamari variables come from the work
 * item's free-disk-space requirement, its machine package cache retention policy, and the
 * manifest's feature toggle variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention;

public class PackageRetentionRunner : IPackageRetentionRunner
{
    public static string PackageRetentionIsolationName = "PackageRetention";

    /// <summary>
    /// The task log factory is stored here but not read by any method in this class.
    /// </summary>
    readonly CalvaDor.Extensibility.HostServices.Diagnostics.ITaskLogFactory taskLogFactory;
    
    public PackageRetentionRunner(CalvaDor.Extensibility.HostServices.Diagnostics.ITaskLogFactory taskLogFactory)
    {
        this.taskLogFactory = taskLogFactory;
    }

    /// <summary>
    /// Nothing is dispatched here. The returned side effect holds one command per retention work
    /// item; with no work items its command list is empty.
    /// </summary>
    public RunPackageRetentionSideEffect Execute(List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans,
        ExecutionPlan executionPlan,
        int parallelism,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId)
    {
        // The first manifest variable named exactly OctopusEnabledFeatureToggles is looked up once
        // and reused for every command. It is null when no such variable exists.
        var enabledFeatureToggles =
            executionPlan.Manifest.Variables.Where(a => a.Name == "OctopusEnabledFeatureToggles").FirstOrDefault();

        // Each command takes its name, correlation id and destination machine from the planned
        // work item, so commands can be told apart per machine.
        var idempotentCalamariCommands = PackageRetentionTaskPlanner.Create(acquisitionTaskPlans)
            .Select(planned => new IdempotentCalamariCommand(
                    planned.Name,
                    planned.CorrelationId,
                    planned.WorkItem.DestinationMachine,
                    CreateCalamariExecutionParameters(planned, enabledFeatureToggles)
                ))
            .ToList();

        return new RunPackageRetentionSideEffect(processExecutionId, stepExecutionId, idempotentCalamariCommands, parallelism);
    }

    /// <summary>
    /// Builds a fresh VariableCollection for each work item so variables never leak between
    /// machines. Every optional value is added only when present.
    /// </summary>
    CalamariExecutionParameters CreateCalamariExecutionParameters(Planned<PackageRetentionTaskPlan> planned, VariableDeclaration? enabledFeatureToggles)
    {
        var variables = new VariableCollection();
        if (planned.WorkItem.PackageRetentionPercentFreeDiskSpaceRequired.HasValue)
        {
            variables.Add(SpecialVariables.Calamari.PackageRetentionPercentFreeDiskSpaceRequired, planned.WorkItem.PackageRetentionPercentFreeDiskSpaceRequired.ToString()!);
        }

        // When a retention policy exists, all five of its settings are sent as text from ToString;
        // with no policy, none of them are sent.
        if (planned.WorkItem.MachinePackageCacheRetentionPolicy is { } machinePackageCacheRetentionPolicy)
        {
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionStrategy, machinePackageCacheRetentionPolicy.Strategy.ToString());
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionQuantityOfPackagesToKeep, machinePackageCacheRetentionPolicy.QuantityOfPackagesToKeep.ToString());
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionPackageUnit, machinePackageCacheRetentionPolicy.PackageUnit.ToString());
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionQuantityOfVersionsToKeep, machinePackageCacheRetentionPolicy.QuantityOfVersionsToKeep.ToString());
            variables.Add(SpecialVariables.Calamari.MachinePackageCacheRetentionVersionUnit, machinePackageCacheRetentionPolicy.VersionUnit.ToString());
        }

        if (enabledFeatureToggles is not null)
        {
            // The manifest declaration is added as a whole, so Calamari receives the same name and
            // value the manifest holds.
            variables.Add(enabledFeatureToggles);
        }
        
        // Positional arguments: standard flavour, the retention command, no deployment tools, no
        // platform constraint, no arguments, no script files, the variables built above, the
        // shared isolation name, null, and no script isolation.
        return new CalamariExecutionParameters(
            CalamariFlavours.CalamariStandard,
            KnownCalamariCommands.PerformPackageRetention,
            Array.Empty<DeploymentToolId>(),
            new CalamariNoPlatformConstraint(),
            Array.Empty<ArgumentV2>(),
            Array.Empty<ScriptFileWithContent>(),
            variables,
            PackageRetentionIsolationName,
            null,
            ScriptIsolationLevel.NoIsolation);
    }
}
