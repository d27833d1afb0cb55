/*
 * Binds the generic artifact map copier to git resource maps, with no behaviour of its own.
 */
namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromAcquiredGitResourceMapToExecutionsAcquiredGitResourceMap : MapFromAcquiredArtifactMapToExecutionsAcquiredArtifactMap<Octopus.Core.Model.Projects.AcquiredGitResourceMap, CalvaDor.ExecutionsV2.Model.Planning.AcquiredGitResourceMap>
{
}
