/*
 * System-scoped command that asks for a process template, identified by slug and git ref, to be
 * shared with a chosen set of spaces, or with all spaces when ShareToAllSpaces is set. It is
 * answered with a ShareProcessTemplateResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts;

[MessageContract]
public class ShareProcessTemplateCommand : ICommand<ShareProcessTemplateCommand, ShareProcessTemplateResponse>, ISystemScoped
{
    /// <summary>
    /// This constructor leaves every property at its default, so IndividuallySharedSpaceIds stays
    /// null until it is assigned.
    /// </summary>
    protected ShareProcessTemplateCommand()
    {
    }

    public ShareProcessTemplateCommand(string slug, GitUnknownRef gitRef, SpaceId[] individuallySharedSpaceIds, bool shareToAllSpaces)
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
