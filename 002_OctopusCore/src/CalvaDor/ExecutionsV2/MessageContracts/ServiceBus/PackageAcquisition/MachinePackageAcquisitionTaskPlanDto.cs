using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A dependency acquired on a machine: which machine (and for which targets), whether the machine
/// downloads it itself or the server uploads it, how it may be sent and cached, the context it is
/// acquired in, and the machine policy's retention settings.
/// </summary>
public record MachinePackageAcquisitionTaskPlanDto(
    DependencyIdentityDto DependencyIdentity,
    ActionPackageReferenceNameDto[] ActionPackagesReferences,
    bool ForceDependencyDownload,
    MachineRequiringPackageDto RequiredOnMachine,
    DeploymentConnectivityPolicyDto ConnectivityPolicy,
    bool DownloadOnMachine,
    bool CalamariOnDeploymentTarget,
    DeltaCompressionOptions DeltaCompressionOptions,
    PackageCacheOptions PackageCacheOptions,
    PackageAcquisitionContextDto Context,
    int? PackageRetentionPercentFreeDiskSpaceRequired,
    MachinePackageCacheRetentionPolicyDto? MachinePackageCacheRetentionPolicy)
    : AcquisitionTaskPlanDto(DependencyIdentity, ActionPackagesReferences, ForceDependencyDownload);
