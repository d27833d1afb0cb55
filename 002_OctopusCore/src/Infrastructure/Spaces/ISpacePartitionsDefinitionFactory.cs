/*
 * Creates a space partitions definition.
 */
using Octopus.Core.Spaces;

namespace Octopus.Core.Infrastructure.Spaces
{
    public interface ISpacePartitionsDefinitionFactory
    {
        SpacePartitionsDefinition CreateDefinition();
    }
}
