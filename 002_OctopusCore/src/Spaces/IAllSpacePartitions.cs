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
    }
}
