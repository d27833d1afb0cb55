using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Spaces
{
    /// <summary>
    /// Maps a model type to the partitions it can live in.
    /// </summary>
    public static class AllSpacePartitionsExtensionMethods
    {
        /// <summary>
        /// Returns all partitions that model type is relevant to.
        /// For example, a mixed scope model `Variable` will be applicable to all partitions, the System partitions and a specific space
        /// In contrast to a Space Model like `Release` which will only be applicable to specific space partitions and not the system one
        /// In turn, a System model like `User` will only be relevant to the System partition
        /// </summary>
        /// <param name="allSpacePartitions"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static IEnumerable<ISpacePartition> AllFor(this IAllSpacePartitions allSpacePartitions, Type type)
        {
            // Types without the space interface only ever belong to the system partition, whatever
            // partitions are loaded.
            if (!type.IsSpaceModel())
                return new[] { SystemPartition.Instance };
            // Space-only models skip the system partition even when it is in the loaded set.
            if (!type.IsMixedScopeModel())
                return allSpacePartitions.AllSpecificSpacePartitions();
            return allSpacePartitions.All();
        }

        public static IEnumerable<ISpecificSpacePartition> AllSpecificSpacePartitions(this IAllSpacePartitions allSpacePartitions)
            => allSpacePartitions.All().OfType<ISpecificSpacePartition>();
    }
}
