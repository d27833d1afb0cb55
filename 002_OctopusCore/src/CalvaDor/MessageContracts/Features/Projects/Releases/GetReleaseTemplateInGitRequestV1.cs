/*
 * Asks for a project's release template at a GitUnknownRef within a space and replies with
 * GetReleaseTemplateInGitResponseV1. It also implements IGetReleaseTemplateRequestV1.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Reads the release template of a Git project, from its deployment process at a Git reference.
/// </summary>
[MessageContract]
public class GetReleaseTemplateInGitRequestV1 : IRequest<GetReleaseTemplateInGitRequestV1, GetReleaseTemplateInGitResponseV1>, IGetReleaseTemplateRequestV1, ISpaceScoped
{
    protected GetReleaseTemplateInGitRequestV1()
    {
    }

    /// <summary>
    /// Sets only the required values; Channel and ReleaseId must be assigned afterwards if they are
    /// wanted.
    /// </summary>
    public GetReleaseTemplateInGitRequestV1(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    /// <summary>
    /// The reference is stored as the given GitUnknownRef; nothing here checks what kind of
    /// reference it is.
    /// </summary>
    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;

    /// <summary>
    /// Both optional ids stay null unless set.
    /// </summary>
    [Optional]
    public ChannelId? Channel { get; set; }

    [Optional]
    public ReleaseId? ReleaseId { get; set; }
}
