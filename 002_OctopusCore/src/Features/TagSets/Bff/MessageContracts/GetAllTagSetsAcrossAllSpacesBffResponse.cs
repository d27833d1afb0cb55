/*
 * Response contract holding the tag sets that the handler maps, which are passed in through the
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.TagSets.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetAllTagSetsAcrossAllSpacesBffResponse(TagSetResource[] tagSets)
{
    [Required]
    public TagSetResource[] TagSets { get; set; } = tagSets;
}
