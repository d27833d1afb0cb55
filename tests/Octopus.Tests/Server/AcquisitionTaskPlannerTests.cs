/*
 * Runs AcquisitionTaskPlanner.PlanTasks over a stubbed execution plan and checks the per-machine
 * acquisition plans it yields. Plan builds the execution with the given variables and
 * forced-download flag. It stubs the machine policy store to find nothing and the space default
 * store to return the supplied defaults. Every feature toggle answers with the
 * centralized-retention flag, and the yielded work items are collected by package id. The tests
 * then read whether the target needs its tool, the delta compression and cache options, and which
 * cache retention policy was chosen.
 */
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Features.Retention;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Retention;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.FeatureToggles;
using Octopus.Variables;
using Octopus.Versioning;

namespace Octopus.Tests.Server;

public class AcquisitionTaskPlannerTests
{
    static readonly ExecutionsWorker Machine = new("Machines-1", "web-01", null!, false, false, null!, null, null, null!, false, "web-01", null, null, null, null, null);

    /// <summary>
    /// Every requirement lists the single Machine as needing the package; rawScript sets the fifth
    /// constructor flag.
    /// </summary>
    static PackageRequiredByAction Required(string actionId, PackageIdentity package, bool rawScript) =>
        new(new ActionPackageReferenceName(actionId, "", null), package, false, false, rawScript, [new MachineRequiringPackage(Machine)]);

    static readonly PackageIdentity ScriptsOnly = new("Acme.Scripts", VersionFactory.CreateVersion("1.0.0", VersionFormat.Semver), "feeds-nuget");
    static readonly PackageIdentity Web = new("Acme.Web", VersionFactory.CreateVersion("2.0.0", VersionFormat.Semver), "feeds-nuget");

    static async Task<Dictionary<string, MachinePackageAcquisitionTaskPlan>> Plan(VariableCollection variables, bool forceDownload, bool centralizedRetention, params SpaceDefaultMachinePackageCacheRetentionPolicy[] spaceDefaults)
    {
        var execution = Substitute.For<IExecution>();
        execution.ForcePackageDownload.Returns(forceDownload);
        var plan = new ExecutionPlan(execution, new ExecutionProcess("Projects-1", []), new DeploymentState(),
            new DeploymentManifest(variables, new ProjectId("Projects-1"), new DeploymentEnvironmentId("Environments-1"), new ChannelId("Channels-1"), null!, new ReferenceCollection()),
            new TenantTags(null!, null), "", new ExecutionEnvironment(new DeploymentEnvironmentId("Environments-1"), "Production", false),
            new DeploymentConnectivityPolicy(), new ProjectId("Projects-1"), new ExecutionPlan.SyncRoot("sync"), "Deploy");
        var policies = Substitute.For<IReadOnlyDocumentStore<MachinePolicy, string>>();
        // No machine policies are found, so a plan's retention policy must come from a space
        // default or the default policy.
        policies.TryGetManyAsync(Arg.Any<IReadOnlyCollection<string>>(), Arg.Any<CancellationToken>()).Returns(new List<MachinePolicy>());
        var spaceDefaultStore = Substitute.For<IReadOnlyDocumentStore<SpaceDefaultMachinePackageCacheRetentionPolicy, string>>();
        // The lambda builds a fresh query over the params array on every call.
        spaceDefaultStore.Query().Returns(_ => spaceDefaults.AsQueryable());
        var toggles = Substitute.For<IOctopusFeatureToggleSource>();
        // All toggles give the same answer, so CentralizedRetentionV2FeatureToggle follows
        // centralizedRetention whatever name it checks.
        toggles.IsEnabled(Arg.Any<string>(), Arg.Any<bool>(), Arg.Any<CancellationToken>()).Returns(centralizedRetention);
        var planner = new AcquisitionTaskPlanner(null!, Substitute.For<ITaskLogFactory>(), new CentralizedRetentionV2FeatureToggle(toggles));

        var planned = new List<Planned<AcquisitionTaskPlan>>();
        // Three requirements for two packages: Acme.Scripts once by a raw script, and Acme.Web by
        // a raw script in Actions-1 and a non-raw use in Actions-2.
        await foreach (var item in planner.PlanTasks(plan, new FeedDto("feeds-builtin", "Built-in", FeedType.BuiltIn, () => "", () => "", () => null!, null!),
                           [Required("Actions-1", ScriptsOnly, rawScript: true), Required("Actions-1", Web, rawScript: true), Required("Actions-2", Web, rawScript: false)],
                           Substitute.For<ITaskLog>(), policies, spaceDefaultStore, CancellationToken.None))
            planned.Add(item);
        // Every work item must be a machine plan, and ToDictionary throws on a repeated id, so
        // this also asserts one plan per package.
        return planned.Select(p => Assert.IsType<MachinePackageAcquisitionTaskPlan>(p.WorkItem)).ToDictionary(p => ((PackageIdentity)p.DependencyIdentity).Id);
    }

    [Fact]
    public async Task Machine_plans_need_calamari_unless_only_raw_scripts_use_the_package_and_follow_forced_download_and_delta_compression_variables()
    {
        var variables = new VariableCollection();
        // Delta compression is switched off through a variable rather than through a planner
        // argument.
        variables.Add("Octopus.Acquire.DeltaCompressionEnabled", "False");

        var plans = await Plan(variables, forceDownload: true, centralizedRetention: false,
            new SpaceDefaultMachinePackageCacheRetentionPolicy(new("Spaces-1"), "Policies-1", "Space default", MachinePackageCacheRetentionStrategy.FreeSpace));

        Assert.Equal(2, plans.Count);
        // Acme.Scripts has only raw-script uses, so no tool is needed on the target; Acme.Web also
        // has a non-raw use, so it needs one.
        Assert.False(plans["Acme.Scripts"].CalamariOnDeploymentTarget);
        Assert.True(plans["Acme.Web"].CalamariOnDeploymentTarget);
        Assert.All(plans.Values, p => Assert.Equal(DeltaCompressionOptions.Disabled, p.DeltaCompressionOptions));
        // A forced download skips the package cache.
        Assert.All(plans.Values, p => Assert.Equal(PackageCacheOptions.SkipPackageCache, p.PackageCacheOptions));
        // With centralized retention off, the supplied FreeSpace space default is ignored in
        // favour of the default policy.
        Assert.All(plans.Values, p => Assert.Equal(MachinePackageCacheRetentionPolicy.CreateDefaultPolicy(), p.MachinePackageCacheRetentionPolicy));
    }

    [Fact]
    public async Task With_centralized_retention_on_the_space_default_cache_policy_wins_and_unforced_plans_use_the_cache_with_delta_compression()
    {
        // No variables, no forced download and the toggle on: the same FreeSpace space default now
        // becomes every plan's retention policy.
        var plans = await Plan(new VariableCollection(), forceDownload: false, centralizedRetention: true,
            new SpaceDefaultMachinePackageCacheRetentionPolicy(new("Spaces-1"), "Policies-1", "Space default", MachinePackageCacheRetentionStrategy.FreeSpace));

        Assert.All(plans.Values, p => Assert.Equal(MachinePackageCacheRetentionStrategy.FreeSpace, p.MachinePackageCacheRetentionPolicy!.Strategy));
        // Without the variable, delta compression is enabled; without a forced download, the cache
        // is tried first.
        Assert.All(plans.Values, p => Assert.Equal(DeltaCompressionOptions.Enabled, p.DeltaCompressionOptions));
        Assert.All(plans.Values, p => Assert.Equal(PackageCacheOptions.AttemptToRetrievePackageFromCache, p.PackageCacheOptions));
    }
}
