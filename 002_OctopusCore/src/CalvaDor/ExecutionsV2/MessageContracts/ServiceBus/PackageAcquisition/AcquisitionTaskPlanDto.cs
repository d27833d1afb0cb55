namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The plan to acquire one dependency for the actions that need it; where it is acquired (nowhere,
/// on the server, on a machine) is told by the deriving record.
/// </summary>
public abstract record AcquisitionTaskPlanDto(
    DependencyIdentityDto DependencyIdentity,
    ActionPackageReferenceNameDto[] ActionPackagesReferences,
    bool ForceDependencyDownload);
