namespace Octopus.Core.Spaces
{
    /// <summary>
    /// Where documents live: one space (<see cref="ISpecificSpacePartition"/>) or the shared system
    /// partition (<see cref="ISystemSpacePartition"/>).
    /// </summary>
    public interface ISpacePartition
    {
    }
}
