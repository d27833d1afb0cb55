/*
 * Converts a collected artifact DTO into a CollectedArtifact.
 */
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers.Artifact;

public class MapFromCollectedArtifactDtoToCollectedArtifact
{
    public static CollectedArtifact Map(CollectedArtifactDto collectedArtifact)
    {
        // Length is set in an initializer because the constructor takes only the name and path.
        return new CollectedArtifact(collectedArtifact.Name, collectedArtifact.Path)
        {
            Length = collectedArtifact.Length
        };
    }
}
