namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A package staged on a machine, to be registered as present there.
/// </summary>
public record PackageRegistrationDataDto(StagedPackageDto StagedPackage, string MachineId);
