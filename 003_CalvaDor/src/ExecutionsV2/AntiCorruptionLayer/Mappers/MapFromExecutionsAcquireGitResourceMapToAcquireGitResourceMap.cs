/*
 * Binds the generic artifact map mapper to the Git resource map pair, adding no behaviour.
 */
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromExecutionsAcquireGitResourceMapToAcquireGitResourceMap : MapFromExecutionsAcquireArtifactMapToAcquireArtifactMap<AcquiredGitResourceMap, Octopus.Core.Model.Projects.AcquiredGitResourceMap>;
