/*
 * Converts a CollectedArtifact into its DTO, copying name, path and length directly.
 */
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers.Artifact;

public class MapFromCollectedArtifactToCollectedArtifactDto
{
    public static CollectedArtifactDto Map(CollectedArtifact collectedArtifact)
    {
        return new CollectedArtifactDto(collectedArtifact.Name, collectedArtifact.Path, collectedArtifact.Length);
    }
}
