/*
 * Holds a fixed set of space partitions that has already been resolved, and answers questions
 * about it: the whole set, whether it includes the system partition, and the one partition or the
 * one specific-space partition when exactly one is expected. Both single-item accessors throw
 * their own descriptive errors on zero or several matches, so LINQ's Single is only reached once
 * exactly one item is known to be there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Spaces
{
    public class LoadedAllSpacePartitions : IAllSpacePartitions
    {
        readonly IReadOnlyList<ISpacePartition> allPartitions;

        public LoadedAllSpacePartitions(IEnumerable<ISpacePartition> spacePartitions)
        {
            // The source is copied into a list once, so counts and repeated enumeration see the
            // same partitions even when the incoming sequence is lazy.
            allPartitions = spacePartitions.ToList();
        }

        public ISpacePartition Single()
        {
            if (allPartitions.Count == 0)
                throw new Exception("Unable to return a single space partition, because the current context is for no space partitions. Please check the SpaceId you have supplied.");

            if (allPartitions.Count > 1)
                throw new Exception("Unable to return a single space partition, because the current context is for multiple space partitions. If you are modifying or creating a document, there should only be one space partition.");

            return allPartitions.Single();
        }

        public ISpecificSpacePartition SingleSpecificSpacePartition()
        {
            // System partitions are dropped here, so a context holding the system partition plus
            // one space still yields that one space.
            var specificSpacePartitions = this.AllSpecificSpacePartitions().ToArray();

            if (specificSpacePartitions.Length == 0)
                throw new Exception("Unable to return a single specific space partition, because the current context is for the system partition.");

            if (specificSpacePartitions.Length > 1)
                throw new Exception("Unable to return a single specific space partition, because the current context includes multiple specific space partitions.");

            return specificSpacePartitions.Single();
        }

        public IEnumerable<ISpacePartition> All()
        {
            return allPartitions;
        }

        public bool ContainsSystemPartition()
        {
            return allPartitions.OfType<ISystemSpacePartition>().Any();
        }
    }
}
