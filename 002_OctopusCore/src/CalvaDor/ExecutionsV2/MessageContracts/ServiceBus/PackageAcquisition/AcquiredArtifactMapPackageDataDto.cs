using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// One acquired package (by version, and where it was stored when it was) and, per action package
/// reference, the variables it contributes.
/// </summary>
public record AcquiredArtifactMapPackageDataDto(
    VersionedPackageDto? VersionedPackage,
    StoredPackageDto? StoredPackage,
    List<AcquiredArtifactMapPackageVariableDataDto> AcquiredArtifactMapPackageVariableData);
