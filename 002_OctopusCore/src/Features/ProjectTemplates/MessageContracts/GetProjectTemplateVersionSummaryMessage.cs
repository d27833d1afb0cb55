/*
 * Defines a space-scoped request for the version summary of one project template, identified by
 * SpaceId and a string slug, and a response that wraps a ProjectTemplateVersionSummary. The
 * summary gives the latest stable and latest pre-release version strings, either of which may be
 * null, plus an IsOnlyPreRelease flag.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class GetProjectTemplateVersionSummaryRequest(SpaceId spaceId, string slug) : IRequest<GetProjectTemplateVersionSummaryRequest, GetProjectTemplateVersionSummaryResponse>, ISpaceScoped
{
    /// <summary>
    /// Chains to the primary constructor with null! for both values, so SpaceId and Slug start out
    /// null; the null-forgiving operator only silences the compiler's nullable warnings.
    /// </summary>
    protected GetProjectTemplateVersionSummaryRequest()
        : this(null!, null!)
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = spaceId;

    /// <summary>
    /// The templateSlug identifier
    /// </summary>
    [Required]
    public string Slug { get; set; } = slug;
}

[MessageContract]
public class GetProjectTemplateVersionSummaryResponse
{
    protected GetProjectTemplateVersionSummaryResponse()
    {
    }

    public GetProjectTemplateVersionSummaryResponse(ProjectTemplateVersionSummary summary)
    {
        ProjectTemplateVersionSummary = summary;
    }

    [Required]
    public ProjectTemplateVersionSummary ProjectTemplateVersionSummary { get; set; }
}

public class ProjectTemplateVersionSummary
{
    /// <summary>
    /// Stores the values as given, and nothing checks that IsOnlyPreRelease agrees with which
    /// version strings are null.
    /// </summary>
    public ProjectTemplateVersionSummary(string projectTemplateSlug, string? latestPreReleaseVersion, string? latestStableVersion, bool isOnlyPreRelease)
    {
        ProjectTemplateSlug = projectTemplateSlug;
        LatestPreReleaseVersion = latestPreReleaseVersion;
        LatestStableVersion = latestStableVersion;
        IsOnlyPreRelease = isOnlyPreRelease;
    }

    public string ProjectTemplateSlug { get; set; }
    public string? LatestPreReleaseVersion { get; set; }
    public string? LatestStableVersion { get; set; }
    public bool IsOnlyPreRelease { get; set; }
}
