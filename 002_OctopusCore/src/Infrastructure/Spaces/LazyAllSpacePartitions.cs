/*
 * Answers partition queries for a SpacePartitionsDefinition by resolving spaces from the
 * ISpacesCache only when a query is made, never in the constructor. Every public method rebuilds a
 * LoadedAllSpacePartitions through CreatePartitions and delegates to it. Nothing is cached between
 * calls, so each call sees the cache's current spaces.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Spaces;

namespace Octopus.Core.Infrastructure.Spaces
{
    /// <summary>
    /// This class lazily creates the <see cref="LoadedAllSpacePartitions" />. Its required because the answers fall
    /// backs are context sensitive during construction.
    /// 
    /// For a definition SpacePartitionsDefinition.WithDefaultSpace() the request must run before we know what the
    /// default space is.
    /// </summary>
    public class LazyAllSpacePartitions : IAllSpacePartitions
    {
        readonly SpacePartitionsDefinition spacePartitionsDefinition;
        readonly ISpacesCache spacesCache;

        public LazyAllSpacePartitions(SpacePartitionsDefinition spacePartitionsDefinition, ISpacesCache spacesCache)
        {
            this.spacePartitionsDefinition = spacePartitionsDefinition;
            this.spacesCache = spacesCache;
        }

        public ISpacePartition Single()
        {
            return CreatePartitions().Single();
        }

        public IEnumerable<ISpacePartition> All()
        {
            return CreatePartitions().All();
        }

        public bool ContainsSystemPartition()
        {
            return CreatePartitions().ContainsSystemPartition();
        }

        public ISpecificSpacePartition SingleSpecificSpacePartition()
        {
            return CreatePartitions().SingleSpecificSpacePartition();
        }

        /// <summary>
        /// Appends the system partition after the space partitions when the definition asks for it.
        /// For SpecificSpaces [A, B] with IncludeSystemPartition, the result is A, B, then
        /// SystemPartition.Instance.
        /// </summary>
        IAllSpacePartitions CreatePartitions()
        {
            var specific = CreateSpacePartitions();

            if (!spacePartitionsDefinition.IncludeSystemPartition)
            {
                return new LoadedAllSpacePartitions(specific);
            }

            return new LoadedAllSpacePartitions(specific.Concat(new[] { SystemPartition.Instance }));
        }

        IEnumerable<ISpacePartition> CreateSpacePartitions()
        {
            switch (spacePartitionsDefinition.SpaceSelection)
            {
                case SpaceSelection.DefaultSpace:
                    var defaultSpace = spacesCache.DefaultSpace();

                    // A null default space ends the query with DefaultSpaceDisabledException
                    // instead of yielding no partitions.
                    if (defaultSpace == null)
                    {
                        throw new DefaultSpaceDisabledException();
                    }

                    return new[] { new SpecificSpacePartition(defaultSpace) };
                case SpaceSelection.AllSpaces:
                    // The Select is deferred, so each space becomes a partition only when the
                    // result is enumerated.
                    return spacesCache.AllSpaces().Select(s => new SpecificSpacePartition(s));
                case SpaceSelection.SpecificSpaces:
                    // An empty id list yields no partitions rather than an error.
                    if (!spacePartitionsDefinition.SpecificSpaceIds.Any())
                    {
                        return Enumerable.Empty<ISpacePartition>();
                    }

                    return spacePartitionsDefinition.SpecificSpaceIds.Select(spaceId =>
                    {
                        var space = spacesCache.GetSpace(spaceId);
                        if (space == null)
                        {
                            throw new SpaceNotFoundException(spaceId);
                        }

                        return new SpecificSpacePartition(space);
                    }).ToArray();
                default:
                    // Any other SpaceSelection value is rejected.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
