using System.Collections.Generic;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The Git resources acquired (as packages) for an execution.
/// </summary>
public record AcquiredGitResourceMapDto(
    Dictionary<string, StagedPackageDto> StagedPackages,
    Dictionary<string, HashSet<StagedPackageDto>> StagedPackagesByMachine,
    Dictionary<string, StoredPackageDto> ServerPackages,
    Dictionary<string, StagedPackageDto> ForgottenPackages,
    List<VariableDeclaration> Variables,
    Dictionary<string, ICollection<PackageAcquisitionInformationDto>> PackageAcquisitionInformation)
    : AcquiredArtifactMapDto(StagedPackages, StagedPackagesByMachine, ServerPackages, ForgottenPackages, Variables, PackageAcquisitionInformation);
