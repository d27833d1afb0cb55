using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// A package staged on a machine for some deployment targets: the variables it contributes, the
/// action package references it serves, and the execution it was staged for.
/// </summary>
public record PackageArtifactSetDataDto(
    StagedPackageDto StagedPackage,
    string MachineId,
    List<string> DeploymentTargetIds,
    Dictionary<string, PropertyValueDto> AdditionalVariables,
    ActionPackageReferenceNameDto[] ActionPackageReferences,
    ModellingExecutionId ExecutionId,
    string MachineName);
