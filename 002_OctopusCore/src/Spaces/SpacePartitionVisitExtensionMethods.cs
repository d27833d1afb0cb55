/*
 * Dispatches on the kind of a space partition, calling the callback that matches and returning
 * that callback's result.
 */
using System;

namespace Octopus.Core.Spaces
{
    /// <summary>
    /// A partition that implements both interfaces takes the specific branch, because that branch
    /// is tested first. One that implements neither throws ArgumentOutOfRangeException.
    /// </summary>
    public static class SpacePartitionVisitExtensionMethods
    {
        /// <summary>
        /// Calls the callback for the partition's kind and returns its result.
        /// </summary>
        public static T Visit<T>(this ISpacePartition spacePartition,
            Func<ISpecificSpacePartition, T> specificSpacePartition,
            Func<ISystemSpacePartition, T> systemSpacePartition)
            => spacePartition switch
            {
                ISpecificSpacePartition specific => specificSpacePartition(specific),
                ISystemSpacePartition system => systemSpacePartition(system),
                _ => throw new ArgumentOutOfRangeException(nameof(spacePartition), spacePartition, null) //should never happen
            };
    }
}
