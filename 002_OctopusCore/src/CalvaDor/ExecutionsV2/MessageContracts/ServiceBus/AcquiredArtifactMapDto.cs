using System.Collections.Generic;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The artifacts acquired for an execution as messages carry them: the staged packages (per action
/// package reference, and per machine), the packages stored on the server, the staged packages to
/// be forgotten, the variables they contribute and, per action, how each was acquired. The deriving
/// records tell packages from Git resources.
/// </summary>
public abstract record AcquiredArtifactMapDto(
    Dictionary<string, StagedPackageDto> StagedPackages,
    Dictionary<string, HashSet<StagedPackageDto>> StagedPackagesByMachine,
    Dictionary<string, StoredPackageDto> ServerPackages,
    Dictionary<string, StagedPackageDto> ForgottenPackages,
    List<VariableDeclaration> Variables,
    Dictionary<string, ICollection<PackageAcquisitionInformationDto>> PackageAcquisitionInformation);
