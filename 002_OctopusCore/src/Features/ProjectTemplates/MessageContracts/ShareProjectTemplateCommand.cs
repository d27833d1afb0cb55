/*
 * Defines a system-scoped command that shares a project template, identified by a plain string
 * slug at a Git reference. It can share either with listed spaces or with all spaces.
 * ShareProjectTemplateResponse reports the shared and unshared spaces and whether sharing covers
 * all spaces.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class ShareProjectTemplateCommand : ICommand<ShareProjectTemplateCommand, ShareProjectTemplateResponse>, ISystemScoped
{
    protected ShareProjectTemplateCommand()
    {
    }
    
    /// <summary>
    /// Both sharing inputs are stored as given. This constructor does not reconcile a space list
    /// with the all-spaces flag.
    /// </summary>
    public ShareProjectTemplateCommand(string slug, GitUnknownRef gitRef, SpaceId[]? individuallySharedSpaceIds, bool shareToAllSpaces)
    {
        Slug = slug;
        GitRef = gitRef;
        IndividuallySharedSpaceIds = individuallySharedSpaceIds;
        ShareToAllSpaces = shareToAllSpaces;
    }

    [Required]
    public string Slug { get; set; } = null!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;

    [Required]
    public SpaceId[] IndividuallySharedSpaceIds { get; set; } = null!;
    
    [Required]
    public bool ShareToAllSpaces { get; set; }
}
