using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Spaces
{
    /// <summary>
    /// The Single forms suit callers expecting one partition. All returns every partition.
    /// </summary>
    public interface IAllSpacePartitions
    {
        ISpacePartition Single();
        IEnumerable<ISpacePartition> All();
        bool ContainsSystemPartition();
        ISpecificSpacePartition SingleSpecificSpacePartition();

        /// <summary>The ids of the spaces among the partitions (the system partition names no space).</summary>
        IEnumerable<SpaceId> AllSpaces() => All().OfType<ISpecificSpacePartition>().Select(p => p.SpaceId);
    }
}
