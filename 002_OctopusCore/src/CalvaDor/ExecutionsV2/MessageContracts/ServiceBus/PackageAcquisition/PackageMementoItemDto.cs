namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// One package already acquired in an earlier attempt, and where it was stored, so a retried
/// acquisition need not fetch it again.
/// </summary>
public record PackageMementoItemDto(PackageIdentityDto PackageIdentity, StoredPackageDto StoredPackage);
