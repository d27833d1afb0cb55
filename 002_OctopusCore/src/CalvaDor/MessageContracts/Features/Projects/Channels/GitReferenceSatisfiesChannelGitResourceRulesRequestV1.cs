/*
 * Defines a request that checks a Git reference against a channel's rule for one Git dependency of
 * one step. The step is named by its DeploymentActionSlug and the dependency by its name. It pairs
 * with GitReferenceSatisfiesChannelGitResourceRulesResponseV1, and these two extra fields are all
 * that set it apart from the reference-rules request.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Asks whether a Git reference satisfies the channel's Git resource rule for one Git dependency of one step.
/// </summary>
[MessageContract]
public class GitReferenceSatisfiesChannelGitResourceRulesRequestV1 : IRequest<GitReferenceSatisfiesChannelGitResourceRulesRequestV1, GitReferenceSatisfiesChannelGitResourceRulesResponseV1>, ISpaceScoped
{
    protected GitReferenceSatisfiesChannelGitResourceRulesRequestV1()
    {
    }

    /// <summary>
    /// The step and dependency come between the channel and the reference in the parameter order,
    /// and every argument is stored without a check.
    /// </summary>
    public GitReferenceSatisfiesChannelGitResourceRulesRequestV1(SpaceId spaceId, ProjectId projectId, ChannelId channelId, DeploymentActionSlug deploymentActionSlug, string gitDependencyName, string gitReference)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        ChannelId = channelId;
        DeploymentActionSlug = deploymentActionSlug;
        GitDependencyName = gitDependencyName;
        GitReference = gitReference;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public ChannelId ChannelId { get; set; } = null!;

    [Required]
    public DeploymentActionSlug DeploymentActionSlug { get; set; } = null!;

    [Required]
    public string GitDependencyName { get; set; } = null!;

    [Required]
    public string GitReference { get; set; } = null!;
}
