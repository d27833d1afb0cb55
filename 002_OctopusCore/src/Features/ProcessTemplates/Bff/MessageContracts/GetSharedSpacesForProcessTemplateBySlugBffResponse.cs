/*
 * Response describing sharing in two parts: an array of spaces shared one by one, and a flag for
 * sharing with all spaces. Both values are set together by the single constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetSharedSpacesForProcessTemplateBySlugBffResponse : IResponse
{
    public GetSharedSpacesForProcessTemplateBySlugBffResponse(SpaceId[] individuallySharedSpaceIds, bool sharedToAllSpaces)
    {
        IndividuallySharedSpaceIds = individuallySharedSpaceIds;
        SharedToAllSpaces = sharedToAllSpaces;
    }

    [Required]
    public SpaceId[] IndividuallySharedSpaceIds { get; set; }

    [Required]
    public bool SharedToAllSpaces { get; set; }
}
