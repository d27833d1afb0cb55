/*
 * Command that sets which spaces a process template, given by slug and git reference, is shared
 * with. It carries an array of individual spaces and a flag for sharing with every space, and both
 * are required. It is answered with a ShareProcessTemplateToManySpacesBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ShareProcessTemplateToManySpacesBffCommand : ICommand<ShareProcessTemplateToManySpacesBffCommand, ShareProcessTemplateToManySpacesBffResponse>
{
    /// <summary>
    /// Private parameterless constructor; outside code must pass all four values through the public
    /// one.
    /// </summary>
    private ShareProcessTemplateToManySpacesBffCommand()
    {
    }

    public ShareProcessTemplateToManySpacesBffCommand(string slug, GitUnknownRef gitRef, SpaceId[] individuallySharedSpaceIds, bool shareToAllSpaces)
    {
        Slug = slug;
        GitRef = gitRef;
        IndividuallySharedSpaceIds = individuallySharedSpaceIds;
        ShareToAllSpaces = shareToAllSpaces;
    }

    [Required]
    public string Slug { get; set; }
    [Required]
    public GitUnknownRef GitRef { get; set; }

    [Required]
    public SpaceId[] IndividuallySharedSpaceIds { get; set; }
    [Required]
    public bool ShareToAllSpaces { get; set; }
}
