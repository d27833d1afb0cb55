using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The variables an acquired package contributes to one action package reference.
/// </summary>
public record AcquiredArtifactMapPackageVariableDataDto(
    ActionPackageReferenceNameDto ActionPackageReferenceName,
    Dictionary<string, PropertyValueDto> AdditionalVariables);
