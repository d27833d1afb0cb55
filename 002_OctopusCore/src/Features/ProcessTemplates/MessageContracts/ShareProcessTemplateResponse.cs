/*
 * Result of a share request: the spaces individually shared with, the spaces individually unshared
 * from, and whether the template is shared to all spaces.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts;

[MessageContract]
public class ShareProcessTemplateResponse(
    SpaceId[] individuallySharedSpaceIds,
    SpaceId[] individuallyUnsharedSpaceIds,
    bool sharedToAllSpaces)
{
    [Required]
    public SpaceId[] IndividuallySharedSpaceIds { get; set; } = individuallySharedSpaceIds;

    [Required]
    public SpaceId[] IndividuallyUnsharedSpaceIds { get; set; } = individuallyUnsharedSpaceIds;

    [Required]
    public bool SharedToAllSpaces { get; set; } = sharedToAllSpaces;
}
