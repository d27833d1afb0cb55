/*
 * Space-scoped request naming a project and a Git reference, answered by
 * GetDeploymentSettingsInGitResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.DeploymentSettings;

/// <summary>
/// Reads the deployment settings of a version-controlled project at a Git reference.
/// </summary>
[MessageContract]
public class GetDeploymentSettingsInGitRequest : IRequest<GetDeploymentSettingsInGitRequest, GetDeploymentSettingsInGitResponse>, ISpaceScoped
{
    /// <summary>
    /// For deserializers.
    /// </summary>
    protected GetDeploymentSettingsInGitRequest()
    {
    }

    /// <summary>
    /// All three values are required: unlike the database request, the settings are read at the
    /// reference in GitRef, passed as a GitUnknownRef.
    /// </summary>
    public GetDeploymentSettingsInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ProjectId ProjectId { get; set; } = default!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = default!;
}
