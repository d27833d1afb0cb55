namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A dependency acquired into the server's own cache.
/// </summary>
public record ServerPackageAcquisitionTaskPlanDto(
    DependencyIdentityDto DependencyIdentity,
    ActionPackageReferenceNameDto[] ActionPackagesReferences,
    bool ForceDependencyDownload) : AcquisitionTaskPlanDto(DependencyIdentity, ActionPackagesReferences, ForceDependencyDownload);
