using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Retention;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Retention;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public partial class AcquisitionTaskPlanner : IAcquisitionTaskPlanner
{
    readonly BaseTagTesterFactory tagTesterFactory;
    readonly ITaskLogFactory taskLogFactory;
    readonly CentralizedRetentionV2FeatureToggle centralizedRetentionV2FeatureToggle;
    /// <summary>
    /// Caches one log block per machine name, so every package for a machine is logged under the
    /// same block. The cache is held per planner instance, so it is shared across calls to
    /// PlanTasks.
    /// </summary>
    readonly ConcurrentDictionary<string, ITaskLog> deploymentTargetLogContextMemento = new();

    public AcquisitionTaskPlanner(BaseTagTesterFactory tagTesterFactory, ITaskLogFactory taskLogFactory, CentralizedRetentionV2FeatureToggle centralizedRetentionV2FeatureToggle)
    {
        this.tagTesterFactory = tagTesterFactory;
        this.taskLogFactory = taskLogFactory;
        this.centralizedRetentionV2FeatureToggle = centralizedRetentionV2FeatureToggle;
    }

    public async IAsyncEnumerable<Planned<AcquisitionTaskPlan>> PlanTasks(ExecutionPlan plan, FeedDto builtInFeedDto, IReadOnlyList<DependencyRequiredByAction> dependenciesRequiredByActions, ITaskLog taskLog, IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore, IReadOnlyDocumentStore<SpaceDefaultMachinePackageCacheRetentionPolicy, string> spaceDefaultRetentionPolicyDocumentStore, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // With no dependencies, nothing is planned and no log blocks are created, not even the
        // server block.
        if (dependenciesRequiredByActions.Count == 0)
        {
            taskLog.Verbose("No packages to acquire for this deployment");
            yield break;
        }

        // The server log block is created lazily, so it only appears when at least one package is
        // needed on the server.
        var serverTaskLog = new Lazy<ITaskLog>(() => taskLogFactory.PlanGroupedBlock(taskLog, "CalvaDor"));

        // Server-side packages are grouped by identifier, so each distinct package is fetched on
        // the server once, however many actions reference it.
        var packagesToAcquire = dependenciesRequiredByActions
            .Where(p => p.IsRequiredOnServer)
            .GroupBy(p => p.Identifier)
            .Select(g => new ServerPackageAcquisitionTaskPlan(g.Key, g.Select(p => p.ActionPackageReference).ToArray(), plan.Execution.ForcePackageDownload))
            .ToArray();

        foreach (var packageToAcquire in packagesToAcquire)
            yield return Planned.Create<AcquisitionTaskPlan>(packageToAcquire, packageToAcquire.ToString(), serverTaskLog.Value);

        var actionPackagesRequiredOnMachine = dependenciesRequiredByActions
            .Where(p => p.RequiredOnMachines.Any())
            .GroupBy(m => m.Identifier)
            .ToArray();

        // Policies are loaded in one batch for every distinct policy id, and machines without one
        // are dropped here, rather than being fetched once per machine.
        var machinePolicyIds = actionPackagesRequiredOnMachine
            .SelectMany(g => g.SelectMany(p => p.RequiredOnMachines))
            .Select(m => m.DestinationMachine.MachinePolicyId?.Value)
            .OfType<string>()
            .Distinct()
            .ToList();
        var machinePolicyOptions = await machinePolicyDocumentStore.TryGetManyAsync([.. machinePolicyIds], cancellationToken);
        var machinePackageCacheRetentionPolicies = machinePolicyOptions.ToDictionary(p => p.Id);

        var hasPolicyRetentionv21 = await centralizedRetentionV2FeatureToggle.IsEnabled(cancellationToken);
        var spaceDefaultRetentionPolicy = hasPolicyRetentionv21 ? await spaceDefaultRetentionPolicyDocumentStore.Query().FirstOrDefaultAsync(cancellationToken) : null;

        foreach (var actionPackageGroup in actionPackagesRequiredOnMachine)
        {
            var packageIdentifier = actionPackageGroup.Key;
            // One entry per destination machine. Aggregate folds the duplicates into the first
            // entry by merging their InContextOf sets in place, so that first entry is mutated and
            // kept. The results are sorted by machine name, which fixes the order plans are
            // yielded in.
            var requiredOnMachines = actionPackageGroup
                .SelectMany(p => p.RequiredOnMachines)
                .GroupBy(p => p.DestinationMachine.Id)
                .Select(requiredOnMachinesForMachine => requiredOnMachinesForMachine
                    .Aggregate((a, b) =>
                    {
                        a.InContextOf.UnionWith(b.InContextOf);
                        return a;
                    }))
                .OrderBy(p => p.DestinationMachine.Name)
                .ToArray();

            // A machine is skipped only when the package was already acquired there for the same
            // set of actions; an action that is new to the machine causes a fresh acquisition
            // plan.
            var machinesToAcquireFrom = requiredOnMachines
                .Where(requiredOnMachine => !plan.State.AcquiredPackages.HasPackageBeenAcquiredForMachine(packageIdentifier.Id, packageIdentifier.Version, requiredOnMachine.DestinationMachine.Id, GetActionIdsRequiringPackageOnMachine(actionPackageGroup, requiredOnMachine)))
                .ToArray();

            if (machinesToAcquireFrom.Length == 0)
            {
                var logTaskLog = taskLogFactory.PlanGroupedBlock(taskLog, packageIdentifier.ToString());
                logTaskLog.Verbose($"Package {packageIdentifier.ToString()} has already been downloaded to all target machines, there's no reason to re-acquire it.");
                continue;
            }

            foreach (var requiredOnMachine in machinesToAcquireFrom)
            {
                var machine = requiredOnMachine.DestinationMachine;

                // A machine without a policy id looks up the empty string and finds no options;
                // the lookup result is allowed to be null.
                machinePackageCacheRetentionPolicies.TryGetValue(machine.MachinePolicyId?.Value ?? string.Empty, out var machinePackageCacheOptions);

                // With the space-level retention toggle on, the first space default policy wins,
                // then the machine policy, then the default policy. With it off, only the machine
                // policy counts. A machine with no policy, or one missing from the store, gets the
                // default policy.
                var machinePackageCacheRetentionPolicy = ToMachinePackageCacheRetentionPolicy(spaceDefaultRetentionPolicy)
                    ?? machinePackageCacheOptions?.MachinePackageCacheRetentionPolicy
                    ?? MachinePackageCacheRetentionPolicy.CreateDefaultPolicy();
                // A forced download never takes the package from the machine's cache.
                var packageCacheOptions = plan.Execution.ForcePackageDownload ? PackageCacheOptions.SkipPackageCache : PackageCacheOptions.AttemptToRetrievePackageFromCache;

                var machineTaskLog = GetDeploymentTargetLogContext(machine, taskLog);

                // Only the actions that need this package on this machine decide whether it is
                // downloaded on the target. Using the whole group would let other machines'
                // settings leak in.
                var actionDependencies = actionPackageGroup
                    .Where(p => p.RequiredOnMachines.Any(t => t.DestinationMachine.Equals(requiredOnMachine.DestinationMachine)))
                    .ToArray();

                var taskPlan = TryGetFeedPackageAcquisitionTaskPlan(plan, requiredOnMachine, packageIdentifier, actionDependencies, taskLog, builtInFeedDto, tagTesterFactory, packageCacheOptions, machinePackageCacheRetentionPolicy);
                // A null plan means no acquisition is planned for this machine, and nothing is
                // yielded for it.
                if (taskPlan != null)
                    yield return Planned.Create<AcquisitionTaskPlan>(taskPlan, taskPlan.ToString(), machineTaskLog);
            }
        }
    }

    /// <summary>
    /// The plan for one package on one machine. The machine's settings come from the deployment's
    /// variables scoped to that machine: delta compression is on unless
    /// Octopus.Acquire.DeltaCompressionEnabled turns it off, and the free disk space package
    /// retention needs is read from Octopus.Calamari.PackageRetentionPercentFreeDiskSpaceRequired.
    /// Calamari is needed on the machine unless every action using the package there is a raw
    /// script.
    /// </summary>
    static MachinePackageAcquisitionTaskPlan? TryGetFeedPackageAcquisitionTaskPlan(ExecutionPlan plan,
        MachineRequiringPackage requiredOnMachine,
        DependencyIdentity packageIdentifier,
        DependencyRequiredByAction[] actionDependencies,
        ITaskLog taskLog,
        FeedDto builtInFeedDto,
        BaseTagTesterFactory tagTesterFactory,
        PackageCacheOptions packageCacheOptions,
        MachinePackageCacheRetentionPolicy machinePackageCacheRetentionPolicy)
    {
        var machine = requiredOnMachine.DestinationMachine;
        var scope = new ScopeSpecificationBuilder()
            .SetIfNotNull(ScopeField.Machine, machine.Id)
            .SetIfNotNull(ScopeField.Project, plan.ProjectId?.Value)
            .SetIfNotNull(ScopeField.Environment, plan.Environment?.Id?.Value)
            .SetIfNotNull(ScopeField.Tenant, plan.Manifest.TenantId?.Value);
        var variables = plan.Manifest.Variables.ToDictionary(new ScopeScenario(scope), tagTesterFactory);

        var deltaCompressionOptions = variables.GetFlag(SpecialVariables.Acquire.DeltaCompressionEnabled, true) ? DeltaCompressionOptions.Enabled : DeltaCompressionOptions.Disabled;
        var context = new PackageAcquisitionContext(plan.ProjectId,
            variables.Get(SpecialVariables.Project.Name) ?? string.Empty,
            variables.Get(SpecialVariables.Release.Number) ?? string.Empty,
            plan.Environment.Id,
            plan.Environment.Name,
            plan.Manifest.TenantId,
            plan.TenantName);

        return new MachinePackageAcquisitionTaskPlan(packageIdentifier,
            actionDependencies.Select(p => p.ActionPackageReference).ToArray(),
            plan.Execution.ForcePackageDownload,
            requiredOnMachine,
            plan.ConnectivityPolicy,
            CalculateDownloadOnMachine(packageIdentifier, actionDependencies, machine, builtInFeedDto.Id, taskLog),
            actionDependencies.Any(p => !p.IsRawScripting),
            deltaCompressionOptions,
            packageCacheOptions,
            context,
            variables.GetInt32(SpecialVariables.Calamari.PackageRetentionPercentFreeDiskSpaceRequired),
            machinePackageCacheRetentionPolicy);
    }

    /// <summary>
    /// A space default policy keeps quantities or free space; with no space default, null.
    /// </summary>
    static MachinePackageCacheRetentionPolicy? ToMachinePackageCacheRetentionPolicy(SpaceDefaultMachinePackageCacheRetentionPolicy? spaceDefaultRetentionPolicy) =>
        spaceDefaultRetentionPolicy?.Strategy switch
        {
            null => null,
            MachinePackageCacheRetentionStrategy.Quantities => MachinePackageCacheRetentionPolicy.CreateQuantitiesPolicy(spaceDefaultRetentionPolicy),
            _ => MachinePackageCacheRetentionPolicy.CreateFreeSpacePolicyWithOverrides()
        };

    ITaskLog GetDeploymentTargetLogContext(ExecutionsMachine machine, ITaskLog taskLog)
    {
        return deploymentTargetLogContextMemento.GetOrAdd(machine.Name, name =>
        {
            var machineTaskLog = taskLogFactory.PlanGroupedBlock(taskLog, name);
            return machineTaskLog;
        });
    }

    public static bool CalculateDownloadOnMachine(DependencyIdentity identity, DependencyRequiredByAction[] requiredPackages, ExecutionsMachine machine, string builtInFeedId, ITaskLog taskLog)
    {
        var downloadOnMachine = requiredPackages.Any(p => p.DownloadOnDeploymentTarget);

        // We want to handle the case where Package X is using the BuiltIn Feed, and DownloadOnMachine is on
        // for Machine A, B, and C. Machine D receives the package on the server. This would cause the package
        // to be downloaded on D.
        //
        // However, 1) why should machines A, B and C be allowed to go off and download their own package, when
        // the server already has the package; and 2) how do we order to server download before the lambda tasks
        // that download it to the deployment target?
        //
        // So what we do here is ignore the DownloadOnMachine setting if the package is using the built-in feed.
        // This means that machines A, B, and C will download on server, and be streamed the payloads with all
        // machines.
        if (downloadOnMachine)
        {
            // Only package identities carry a feed. Other dependency kinds keep their
            // download-on-target setting even on the built-in feed. Feed ids are compared ignoring
            // case.
            if (identity is PackageIdentity packageIdentity && packageIdentity.FeedId.Equals(builtInFeedId, StringComparison.OrdinalIgnoreCase))
            {
                taskLog.Verbose($"The package '{packageIdentity.Id}' is configured for download on '{machine.Name}', but uses the built-in feed. The setting will be ignored and the package will be pushed from the CalvaDor to the '{machine.Name}'.");
                return false;
            }
        }

        // The package could have been configured with DownloadOnMachine in different steps.
        // If this is the case, download it on the machine for each step that needs it.
        if (requiredPackages.GroupBy(p => p.DownloadOnDeploymentTarget).Count() > 1)
        {
            taskLog.Verbose($"The package '{identity}' is configured to download directly to '{machine.Name}' in some steps, and to push from the CalvaDor to '{machine.Name}' in other steps. Going to choose the non-default option and download directly to '{machine.Name}'.");
        }

        return downloadOnMachine;
    }

    /// <summary>
    /// The result is lazy and is evaluated against the group each time it is enumerated.
    /// </summary>
    internal static IEnumerable<string> GetActionIdsRequiringPackageOnMachine(IGrouping<DependencyIdentity, DependencyRequiredByAction> actionPackageGroup, MachineRequiringPackage requiredOnMachine)
    {
        return actionPackageGroup
            .Where(packageRequiredByAction => packageRequiredByAction.RequiredOnMachines.Any(machineRequiringPackage => machineRequiringPackage.DestinationMachine.Equals(requiredOnMachine.DestinationMachine)))
            .Select(packageRequiredByAction => packageRequiredByAction.ActionId);
    }
}
