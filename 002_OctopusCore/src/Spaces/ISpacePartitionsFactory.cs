/*
 * Builds the IAllSpacePartitions set for a given partitions definition.
 */
namespace Octopus.Core.Spaces
{
    public interface ISpacePartitionsFactory
    {
        IAllSpacePartitions FromSpacePartitionsDefinition(SpacePartitionsDefinition definition);
    }
}
