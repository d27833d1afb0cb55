using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// What an acquisition produced: the acquired packages mapped to the actions that use them, the
/// packages staged on machines, and the package artifact sets for the targets.
/// </summary>
public record AcquisitionTaskDataDto(
    List<AcquiredArtifactMapPackageDataDto> AcquiredArtifactMapPackageData,
    List<PackageRegistrationDataDto> PackageRegistrationData,
    List<PackageArtifactSetDataDto> PackageArtifactSetData);
