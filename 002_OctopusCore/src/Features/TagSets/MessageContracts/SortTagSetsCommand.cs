/*
 * A command carrying an ordered list of tag set id strings for one space. The reply is
 * SortTagSetsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.TagSets.MessageContracts;

[MessageContract]
public class SortTagSetsCommand : ICommand<SortTagSetsCommand, SortTagSetsResponse>, ISpaceScoped
{
    protected SortTagSetsCommand()
    {
    }

    public SortTagSetsCommand(SpaceId spaceId, IReadOnlyList<string> ids)
    {
        SpaceId = spaceId;
        Ids = ids;
    }

    [Required] public SpaceId SpaceId { get; set; }

    /// <summary>
    /// A list, so the ids keep the order in which they were sent.
    /// </summary>
    [Required] public IReadOnlyList<string> Ids { get; set; }
}
