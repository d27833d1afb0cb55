using Octopus.Core.Model.Exceptions;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Infrastructure.ServiceBus;

// Allows NSB behaviours to configure the SpacePartition which will be active over the scope of the Message Handler
// We need this as NSB does not natively support space partition retrieval, need to handle it ourselves.
public class SpacePartitionsDefinitionFactory
{
    /// <summary>
    /// The last configure call wins; nothing resets these fields within a scope.
    /// </summary>
    private SpaceId spaceId;
    private bool useAllSpaces;

    public void ConfigureSpecificSpacePartitionDefinition(SpaceId spaceIdToConfigure)
    {
        spaceId = spaceIdToConfigure;
    }

    public void ConfigureForAllSpacesPartition()
    {
        useAllSpaces = true;
    }

    /// <summary>
    /// Without a configured space this falls back to all partitions, so useAllSpaces has no effect
    /// here.
    /// </summary>
    public SpacePartitionsDefinition Build()
    {
        if (spaceId == null)
        {
            return SpacePartitionsDefinition.AllPartitions();
        }
        
        return SpacePartitionsDefinition
            .SpecificSpace(spaceId)
            .AddSystem();
    }
    
    /// <summary>
    /// Unlike Build, an unconfigured factory throws unless ConfigureForAllSpacesPartition was
    /// called.
    /// </summary>
    public SpacePartitionsDefinition BuildSpecificSpacePartitionsDefinition()
    {
        if (spaceId == null)
        {
            if (useAllSpaces)
            {
                return SpacePartitionsDefinition.AllPartitions();
            }
            
            // A specific SpaceId takes priority over useAllSpaces when both were configured.
            throw new DomainException("Cannot build a specific space partition definition when none has been configured.1");
        }
        
        return SpacePartitionsDefinition
            .SpecificSpace(spaceId)
            .AddSystem();
    }
}
