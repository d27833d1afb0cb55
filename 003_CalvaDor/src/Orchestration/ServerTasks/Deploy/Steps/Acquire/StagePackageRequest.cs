/*
 * Bundles everything needed to stage one package on one machine. That is the package identity,
 * delta-compression and cache options, a correlation id for its logging block, an optional stored
 * package, the destination machine, whether the download runs on the deployment target, and the
 * connectivity policy. All values are set once in the constructor and exposed read-only through
 * IStagePackageRequest.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.Targets.Common;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class StagePackageRequest : IStagePackageRequest
{
    public StagePackageRequest(DependencyIdentity dependencyIdentity,
        DeltaCompressionOptions deltaCompressionOptions,
        PackageCacheOptions packageCacheOptions,
        CorrelationId logBlockCorrelationId, // One correlation ID per BLOCK of package acquisition logging
        StoredPackage? storagedPackage,
        MachineRequiringPackage machineRequiringPackage,
        bool downloadOnDeploymentTarget,
        DeploymentConnectivityPolicy connectivityPolicy)
    {
        DependencyIdentity = dependencyIdentity;
        DeltaCompressionOptions = deltaCompressionOptions;
        PackageCacheOptions = packageCacheOptions;
        LogBlockCorrelationId = logBlockCorrelationId;
        StoragedPackage = storagedPackage;
        MachineRequiringPackage = machineRequiringPackage;
        DownloadOnDeploymentTarget = downloadOnDeploymentTarget;
        ConnectivityPolicy = connectivityPolicy;
    }

    public DependencyIdentity DependencyIdentity { get; }
    public DeltaCompressionOptions DeltaCompressionOptions { get; }
    public PackageCacheOptions PackageCacheOptions { get; }
    public CorrelationId LogBlockCorrelationId { get; }
    public StoredPackage? StoragedPackage { get; }
    public MachineRequiringPackage MachineRequiringPackage { get; }
    public bool DownloadOnDeploymentTarget { get; }
    public DeploymentConnectivityPolicy ConnectivityPolicy { get; }
}
