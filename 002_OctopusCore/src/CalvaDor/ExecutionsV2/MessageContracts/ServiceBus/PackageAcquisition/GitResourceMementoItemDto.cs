namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// One Git resource already acquired in an earlier attempt, and the package it was stored as, so a
/// retried acquisition need not fetch it again.
/// </summary>
public record GitResourceMementoItemDto(GitResourceIdentityDto GitResourceIdentity, StoredPackageDto StoredPackage);
