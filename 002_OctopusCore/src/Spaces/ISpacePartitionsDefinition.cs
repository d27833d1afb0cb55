/*
 * Describes which space partitions to cover: a selection mode, a list of specific space ids, and
 * whether the system partition is included.
 */
using Octopus.Core.Model.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Spaces
{

    public interface ISpacePartitionsDefinition
    {
        SpaceSelection SpaceSelection { get; }
        IReadOnlyList<SpaceId> SpecificSpaceIds { get; }
        bool IncludeSystemPartition { get; }
    }

    public enum SpaceSelection
    {
        DefaultSpace,
        AllSpaces,
        SpecificSpaces,
        OnlyEnabled
    }
}
