namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A dependency that no machine needs acquired.
/// </summary>
public record NoWherePackageAcquisitionTaskPlanDto(
    DependencyIdentityDto DependencyIdentity,
    ActionPackageReferenceNameDto[] ActionPackagesReferences,
    bool ForceDependencyDownload) : AcquisitionTaskPlanDto(DependencyIdentity, ActionPackagesReferences, ForceDependencyDownload);
