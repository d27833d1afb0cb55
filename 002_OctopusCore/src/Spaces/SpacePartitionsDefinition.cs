using Octopus.Core.Model.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Spaces
{
    /// <summary>
    /// Immutable description of which space partitions a query covers: a selection mode, explicit
    /// space ids, and whether the system partition is also included. Instances are built only
    /// through the factory methods below.
    /// </summary>
    public sealed class SpacePartitionsDefinition : ISpacePartitionsDefinition
    {
        SpacePartitionsDefinition(SpaceSelection spaceSelection,
            IReadOnlyList<SpaceId> specificSpaceIds,
            bool includeSystemPartition)
        {
            // Null ids are rejected up front, so consumers of SpecificSpaceIds never need to
            // null-check entries. An empty list is allowed and is used by DefaultSpace, AllSpaces
            // and SystemOnly.
            if (specificSpaceIds.Any(s => s == null))
                throw new ArgumentException("Null SpaceId supplied", nameof(specificSpaceIds));

            SpecificSpaceIds = specificSpaceIds;
            IncludeSystemPartition = includeSystemPartition;
            SpaceSelection = spaceSelection;
        }

        public SpaceSelection SpaceSelection { get; }

        /// <summary>
        /// The space ids taken from the context. This is what you should be using
        /// in your decorator if you need the space id itself to filter the query
        ///
        /// Use this if you are filtering by content that is space specific
        /// </summary>
        public IReadOnlyList<SpaceId> SpecificSpaceIds { get; }

        /// <summary>
        /// Used to indicate the query should also include the system partition. It's used for Workers as they require fields
        /// that would only make sense in the system partition and it doesn't work to just add another query for them as that
        /// AND together in queries
        /// </summary>
        public bool IncludeSystemPartition { get; }

        /// <summary>
        /// Without a space, the selection alone says "default" and no id is known. A supplied space
        /// must really be the default one, or this throws rather than silently targeting another
        /// space.
        /// </summary>
        public static SpacePartitionsDefinition DefaultSpace(Space? defaultSpace = null)
        {
            if (defaultSpace == null) return new SpacePartitionsDefinition(SpaceSelection.DefaultSpace, [], false);
            if (!defaultSpace.IsDefault) throw new InvalidOperationException($"{defaultSpace.Id} is not the default space.");

            return new SpacePartitionsDefinition(SpaceSelection.DefaultSpace, [defaultSpace.Id.ToSpaceId()], false);
        }

        public static SpacePartitionsDefinition SpecificSpace(SpaceId spaceId)
        {
            return new SpacePartitionsDefinition(SpaceSelection.SpecificSpaces, [spaceId], false);
        }

        public static SpacePartitionsDefinition SpecificSpace(Space space)
        {
            return SpecificSpace(space.Id.ToSpaceId());
        }

        public static SpacePartitionsDefinition SpecificSpaces(IReadOnlyList<SpaceId> spaceIds)
        {
            return new SpacePartitionsDefinition(SpaceSelection.SpecificSpaces, spaceIds, false);
        }

        public static SpacePartitionsDefinition SpecificSpaces(IReadOnlyList<Space> spaces)
        {
            return SpecificSpaces(spaces.Select(s => s.Id.ToSpaceId()).ToArray());
        }

        public static SpacePartitionsDefinition AllSpaces()
        {
            return new SpacePartitionsDefinition(SpaceSelection.AllSpaces, [], false);
        }

        public static SpacePartitionsDefinition SystemOnly()
        {
            // System-only is expressed as SpecificSpaces with an empty id list plus the system
            // flag, so no tenant space matches.
            return new SpacePartitionsDefinition(SpaceSelection.SpecificSpaces, [], true);
        }

        public static SpacePartitionsDefinition AllPartitions()
        {
            return AllSpaces().AddSystem();
        }

        /// <summary>
        /// AddSystem and RemoveSystem return a new instance and keep the selection and ids; the
        /// original is left unchanged.
        /// </summary>
        public SpacePartitionsDefinition AddSystem()
        {
            return new SpacePartitionsDefinition(SpaceSelection, SpecificSpaceIds, true);
        }

        public SpacePartitionsDefinition RemoveSystem()
        {
            return new SpacePartitionsDefinition(SpaceSelection, SpecificSpaceIds, false);
        }
    }
}
