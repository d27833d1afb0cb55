/*
 * Response to a share command that reports spaces in two arrays, one named shared and one named
 * unshared, plus the all-spaces flag. All three values are set together by its single constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ShareProcessTemplateToManySpacesBffResponse : IResponse
{
    public ShareProcessTemplateToManySpacesBffResponse(SpaceId[] individuallySharedSpaceIds, SpaceId[] individuallyUnsharedSpaceIds, bool sharedToAllSpaces)
    {
        IndividuallySharedSpaceIds = individuallySharedSpaceIds;
        IndividuallyUnsharedSpaceIds = individuallyUnsharedSpaceIds;
        SharedToAllSpaces = sharedToAllSpaces;
    }

    [Required]
    public SpaceId[] IndividuallySharedSpaceIds { get; set; }

    [Required]
    public SpaceId[] IndividuallyUnsharedSpaceIds { get; set; }

    [Required]
    public bool SharedToAllSpaces { get; set; }
}
