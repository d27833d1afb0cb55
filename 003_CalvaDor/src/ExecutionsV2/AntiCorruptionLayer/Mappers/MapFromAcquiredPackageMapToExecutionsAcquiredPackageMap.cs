/*
 * Binds the generic artifact map copier to package maps, adding no behaviour of its own.
 */
namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromAcquiredPackageMapToExecutionsAcquiredPackageMap : MapFromAcquiredArtifactMapToExecutionsAcquiredArtifactMap<Octopus.Core.Model.Projects.AcquiredPackageMap, CalvaDor.ExecutionsV2.Model.Planning.AcquiredPackageMap>
{
}
