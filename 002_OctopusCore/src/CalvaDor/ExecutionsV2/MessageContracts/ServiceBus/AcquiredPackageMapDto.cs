using System.Collections.Generic;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The packages acquired for an execution.
/// </summary>
public record AcquiredPackageMapDto(
    Dictionary<string, StagedPackageDto> StagedPackages,
    Dictionary<string, HashSet<StagedPackageDto>> StagedPackagesByMachine,
    Dictionary<string, StoredPackageDto> ServerPackages,
    Dictionary<string, StagedPackageDto> ForgottenPackages,
    List<VariableDeclaration> Variables,
    Dictionary<string, ICollection<PackageAcquisitionInformationDto>> PackageAcquisitionInformation)
    : AcquiredArtifactMapDto(StagedPackages, StagedPackagesByMachine, ServerPackages, ForgottenPackages, Variables, PackageAcquisitionInformation);
