using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

/// <summary>
/// Unlike the commands, this has no parameterless constructor, so every field is set when it is
/// constructed.
/// </summary>
[MessageContract]
public class ShareProjectTemplateResponse
{
    /// <summary>
    /// Reports the spaces shared individually, the spaces unshared individually, and the resulting
    /// all-spaces flag as separate values.
    /// </summary>
    public ShareProjectTemplateResponse(SpaceId[] individuallySharedSpaceIds, SpaceId[] individuallyUnsharedSpaceIds, bool sharedToAllSpaces)
    {
        IndividuallySharedSpaceIds = individuallySharedSpaceIds;
        IndividuallyUnsharedSpaceIds = individuallyUnsharedSpaceIds;
        SharedToAllSpaces = sharedToAllSpaces;
    }

    [Required]
    public SpaceId[] IndividuallySharedSpaceIds { get; set; } // must be a concrete type, because Halibut's TypeResolver doesn't work with interface types like IList<string>

    [Required]
    public SpaceId[] IndividuallyUnsharedSpaceIds { get; set; } // must be a concrete type, because Halibut's TypeResolver doesn't work with interface types like IList<string>

    [Required]
    public bool SharedToAllSpaces { get; set; }
}
