namespace Octopus.Core.Spaces
{
    /// <summary>
    /// The shared system partition, holding documents that belong to no space.
    /// </summary>
    public interface ISystemSpacePartition : ISpacePartition
    {
    }
}
