/*
 * Creates a space partitions definition for task routes.
 */
using Octopus.Core.Spaces;

namespace Octopus.Core.Infrastructure.Spaces
{
    public interface ITaskRouteSpacePartitionsDefinitionFactory
    {
        SpacePartitionsDefinition CreateDefinition();
    }
}
