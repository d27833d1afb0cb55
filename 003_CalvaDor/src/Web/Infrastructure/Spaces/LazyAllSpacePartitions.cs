/*
 * Loads the space partitions that a SpacePartitionsDefinition describes on first use, then answers
 * every later partition query from that one loaded set. The first call to any public member runs
 * CreatePartitions through the Lazy. It reads spaces from the cache by the definition's selection,
 * wraps each as a SpecificSpacePartition, appends the system partition last when the definition
 * asks for it, and hands the list to LoadedAllSpacePartitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Spaces;
using CalvaDor.Spaces;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public class LazyAllSpacePartitions : IAllSpacePartitions
    {
        private readonly SpacePartitionsDefinition spacePartitionsDefinition;
        private readonly ISpacesCache spacesCache;

        /// <summary>
        /// Built with the default Lazy mode, so the factory runs at most once even across threads.
        /// An exception it throws, such as SpaceNotFoundException or DefaultSpaceDisabledException,
        /// is cached and rethrown on every later access.
        /// </summary>
        readonly Lazy<IAllSpacePartitions> partitions;

        public LazyAllSpacePartitions(SpacePartitionsDefinition spacePartitionsDefinition, ISpacesCache spacesCache)
        {
            this.spacePartitionsDefinition = spacePartitionsDefinition;
            this.spacesCache = spacesCache;

            partitions = new Lazy<IAllSpacePartitions>(CreatePartitions);
        }

        private IAllSpacePartitions CreatePartitions()
        {
            // ToList forces the deferred SpecificSpaces query here, so a missing space id throws
            // now, inside the Lazy factory.
            var specificPartitions = LoadSpaces()
                .Select(s => new SpecificSpacePartition(s))
                .ToList<ISpacePartition>();

            if (!spacePartitionsDefinition.IncludeSystemPartition)
                return new LoadedAllSpacePartitions(specificPartitions);

            return new LoadedAllSpacePartitions(specificPartitions.Concat(new []{SystemPartition.Instance}));
        }

        private IEnumerable<Core.Model.Spaces.Space> LoadSpaces()
        {
            switch (spacePartitionsDefinition.SpaceSelection)
            {
                case SpaceSelection.Default:
                    var defaultSpace = spacesCache.DefaultSpaces;
                    if (defaultSpace == null)
                        throw new DefaultSpaceDisabledException();
                    
                    return new List<Core.Model.Spaces.Space>{defaultSpace};
                
                case SpaceSelection.All:
                    return spacesCache.AllSpaces;
                
                case SpaceSelection.SpecificSpaces:
                    // Ids are looked up in their given order, and an id the cache has no space for
                    // throws SpaceNotFoundException naming that id; with no ids the result holds
                    // only the system partition, if included.
                    return !spacePartitionsDefinition.SpecificSpaceIds.Any()
                        ? Enumerable.Empty<Core.Model.Spaces.Space>() 
                        : spacePartitionsDefinition.SpecificSpaceIds.Select(spaceId => (spacesCache.GetSpace(spaceId), spaceId))
                            .Select(s => s.Item1.Some() ? s.Item1.Value : throw new SpaceNotFoundException(s.Item2));
                
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private IAllSpacePartitions AllSpacePartitions => partitions.Value;
        
        public ISpacePartition Single()
        {
            return AllSpacePartitions.Single();
        }

        public IEnumerable<ISpacePartition> All()
        {
            return AllSpacePartitions.All();
        }

        public bool ContainsSystemPartition()
        {
            return AllSpacePartitions.ContainsSystemPartition();
        }

        public ISpecificSpacePartition SingleSpecificSpacePartition()
        {
            return AllSpacePartitions.SingleSpecificSpacePartition();
        }
    }
}
