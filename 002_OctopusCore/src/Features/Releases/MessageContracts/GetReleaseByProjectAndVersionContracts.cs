using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts;

/// <summary>
/// Request for a single release in a space, found by its project and its version string rather than
/// by release id.
/// </summary>
[MessageContract]
public class GetReleaseByProjectAndVersionRequest : IRequest<GetReleaseByProjectAndVersionRequest, GetReleaseByProjectAndVersionResponse>, ISpaceScoped
{
    /// <summary>
    ///     Retrieving the Release by project and version
    /// </summary>
    /// <param name="spaceId">The spaceId of the project we are querying</param>
    /// <param name="projectId">The projectId of the project we are querying</param>
    /// <param name="version">The version of the release we are querying</param>
    public GetReleaseByProjectAndVersionRequest(SpaceId spaceId, ProjectId projectId, string version)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        Version = version;
    }

    /// <summary>
    /// Parameterless constructor for deserialization; properties stay null until the serializer
    /// fills them, so construct in code through the public constructor.
    /// </summary>
    protected GetReleaseByProjectAndVersionRequest()
    {
    }

    /// <summary>
    ///     The id space of the project we are querying
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    ///     The id of the project we are querying
    /// </summary>
    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    /// <summary>
    ///     The version of the release we are querying
    /// </summary>
    [Required]
    public string Version { get; set; } = null!;
}

[MessageContract]
public class GetReleaseByProjectAndVersionResponse
{
    public GetReleaseByProjectAndVersionResponse(ReleaseResource release)
    {
        Release = release;
    }

    protected GetReleaseByProjectAndVersionResponse()
    {
    }

    /// <summary>
    /// Always set when the response is built through the public constructor; the null-forgiving
    /// default only covers deserialization.
    /// </summary>
    [Required]
    public ReleaseResource Release { get; set; } = null!;
}
