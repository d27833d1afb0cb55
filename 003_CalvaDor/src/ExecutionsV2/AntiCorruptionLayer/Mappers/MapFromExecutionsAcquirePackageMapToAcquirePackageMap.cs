/*
 * Binds the generic artifact map mapper to the package map pair, adding no behaviour.
 */
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromExecutionsAcquirePackageMapToAcquirePackageMap : MapFromExecutionsAcquireArtifactMapToAcquireArtifactMap<AcquiredPackageMap, Octopus.Core.Model.Projects.AcquiredPackageMap>;
