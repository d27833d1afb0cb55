/*
 * Describes one planned package acquisition for a single destination machine. It extends the base
 * plan's dependency identity, action references and force-download flag with the machine, the
 * connectivity policy, the transfer direction, delta-compression and cache options, the
 * acquisition context and cache-retention settings. The constructor fixes every value, but the
 * cache retention policy keeps a public setter. ToString and Describe turn the plan into text for
 * the log, and RequiredOnMachineId exposes the destination machine's Id for IRequiredOnMachineId.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Policies;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class MachinePackageAcquisitionTaskPlan : AcquisitionTaskPlan, IRequiredOnMachineId
{
    public MachinePackageAcquisitionTaskPlan(DependencyIdentity dependencyIdentity,
        ActionPackageReferenceName[] actionPackagesReferences,
        bool forcePackageDownload,
        MachineRequiringPackage requiredOnMachine,
        DeploymentConnectivityPolicy connectivityPolicy,
        bool downloadOnMachine,
        bool calamariOnDeploymentTarget,
        DeltaCompressionOptions deltaCompressionOptions,
        PackageCacheOptions packageCacheOptions,
        PackageAcquisitionContext context,
        int? packageRetentionPercentFreeDiskSpaceRequired,
        MachinePackageCacheRetentionPolicy machinePackageCacheRetentionPolicy) : base(dependencyIdentity,
        actionPackagesReferences,
        forcePackageDownload)
    {
        RequiredOnMachine = requiredOnMachine;
        ConnectivityPolicy = connectivityPolicy;
        DownloadOnMachine = downloadOnMachine;
        CalamariOnDeploymentTarget = calamariOnDeploymentTarget;
        DeltaCompressionOptions = deltaCompressionOptions;
        PackageCacheOptions = packageCacheOptions;
        Context = context;
        PackageRetentionPercentFreeDiskSpaceRequired = packageRetentionPercentFreeDiskSpaceRequired;
        MachinePackageCacheRetentionPolicy = machinePackageCacheRetentionPolicy;
    }

    public MachineRequiringPackage RequiredOnMachine { get; }
    public DeploymentConnectivityPolicy ConnectivityPolicy { get; }
    public bool DownloadOnMachine { get; }
    public bool CalamariOnDeploymentTarget { get; }
    public DeltaCompressionOptions DeltaCompressionOptions { get; }
    public PackageCacheOptions PackageCacheOptions { get; }
    public PackageAcquisitionContext Context { get; }
    public int? PackageRetentionPercentFreeDiskSpaceRequired { get; }
    /// <summary>
    /// This is the only member with a setter, so it can be replaced after construction. It is
    /// declared nullable although the constructor parameter is not.
    /// </summary>
    public MachinePackageCacheRetentionPolicy? MachinePackageCacheRetentionPolicy { get; set; }

    public override string ToString()
    {
        // DownloadOnMachine picks the wording. For package MyApp version 1.2.0 and machine Web01,
        // true gives "Download MyApp.1.2.0 on Web01" and false gives "Upload MyApp.1.2.0 to
        // Web01".
        var verb = DownloadOnMachine ? "Download" : "Upload";
        var from = DownloadOnMachine ? "on" : "to";
        return $"{verb} {DependencyIdentity.Id}.{DependencyIdentity.Version} {from} {RequiredOnMachine.DestinationMachine.Name}";
    }

    /// <summary>
    /// Appends the id of every referenced action to the ToString text, joined with "and" by
    /// ReadableJoin.
    /// </summary>
    public override string Describe() =>
        ToString() + " for actions " + ActionPackagesReferences.Select(x => x.ActionId)
            .ReadableJoin("and");

    public string RequiredOnMachineId => RequiredOnMachine.DestinationMachine.Id;
}
