/*
 * Defines a space-scoped request that checks a Git reference string against a channel's Git
 * reference rules. The channel is named by project and ChannelId, and the answer comes back as
 * GitReferenceSatisfiesChannelGitReferenceRulesResponseV1.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Asks whether a Git reference of the project satisfies the channel's Git reference rules.
/// </summary>
[MessageContract]
public class GitReferenceSatisfiesChannelGitReferenceRulesRequestV1 : IRequest<GitReferenceSatisfiesChannelGitReferenceRulesRequestV1, GitReferenceSatisfiesChannelGitReferenceRulesResponseV1>, ISpaceScoped
{
    protected GitReferenceSatisfiesChannelGitReferenceRulesRequestV1()
    {
    }

    public GitReferenceSatisfiesChannelGitReferenceRulesRequestV1(SpaceId spaceId, ProjectId projectId, ChannelId channelId, string gitReference)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        ChannelId = channelId;
        GitReference = gitReference;
    }

    /// <summary>
    /// These initializers use null!, so the id types must be reference types. A request made with
    /// the empty constructor therefore holds nulls despite the Required marks.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public ChannelId ChannelId { get; set; } = null!;

    [Required]
    public string GitReference { get; set; } = null!;
}
