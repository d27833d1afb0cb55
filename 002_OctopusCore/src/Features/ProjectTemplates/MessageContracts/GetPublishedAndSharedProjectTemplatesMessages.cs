/*
 * Defines an experimental, space-scoped query for project templates, with an optional partial-name
 * filter and nullable Skip and Take. The response lists PublishedAndSharedProjectTemplateSummary
 * entries together with paging totals. Each summary carries optional version info for the latest
 * version and for the latest pre-release, each holding a version string and a nullable published
 * date. Only the Create factory insists that at least one of the two is present; the constructor
 * accepts whatever it is given.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
[MessageContract]
public class GetPublishedAndSharedProjectTemplatesRequest : IRequest<GetPublishedAndSharedProjectTemplatesRequest, GetPublishedAndSharedProjectTemplatesResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    /// <summary>
    /// Leaves SpaceId null; only subclasses or reflection can call this constructor.
    /// </summary>
    protected GetPublishedAndSharedProjectTemplatesRequest()
    {
    }

    public GetPublishedAndSharedProjectTemplatesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Optional]
    public string? PartialName { get; set; }

    [Optional]
    [PaginationSkipDescription]
    [PaginationSkipValidator]
    public int? Skip { get; set; }

    [Optional]
    [PaginationTakeDescription]
    [PaginationTakeValidator]
    public int? Take { get; set; }
}

[Experimental]
[MessageContract]
public class GetPublishedAndSharedProjectTemplatesResponse
{
    protected GetPublishedAndSharedProjectTemplatesResponse()
    {
    }

    public GetPublishedAndSharedProjectTemplatesResponse(PublishedAndSharedProjectTemplateSummary[] projectTemplates, int totalResults, int itemsPerPage)
    {
        ProjectTemplates = projectTemplates;
        TotalResults = totalResults;
        ItemsPerPage = itemsPerPage;
    }

    [Required]
    public PublishedAndSharedProjectTemplateSummary[] ProjectTemplates { get; set; }

    /// <summary>
    /// These values have protected setters, so only the constructor or a subclass sets them. Unlike
    /// the system-wide template list, this response has no separate count of all templates.
    /// </summary>
    [Required]
    public int TotalResults { get; protected set; }

    [Required]
    public int ItemsPerPage { get; protected set; }
}

public class PublishedAndSharedProjectTemplateVersionInfo
{
    /// <summary>
    /// Version is a non-null string while PublishedDate may be null, so a version can be reported
    /// without a date.
    /// </summary>
    public PublishedAndSharedProjectTemplateVersionInfo(string version, DateTimeOffset? publishedDate)
    {
        Version = version;
        PublishedDate = publishedDate;
    }

    public string Version { get; set; }
    public DateTimeOffset? PublishedDate { get; set; }
}

public class PublishedAndSharedProjectTemplateSummary
{
    /// <summary>
    /// Both version arguments default to null, so a call that passes only slug, name, description
    /// and icon yields a summary with no version info at all.
    /// </summary>
    public PublishedAndSharedProjectTemplateSummary(ProjectTemplateSlug slug, string name, string description, IconResource icon, PublishedAndSharedProjectTemplateVersionInfo? latestVersion = null, PublishedAndSharedProjectTemplateVersionInfo? latestPreReleaseVersion = null)
    {
        Slug = slug;
        Name = name;
        Description = description;
        Icon = icon;
        LatestVersion = latestVersion;
        LatestPreReleaseVersion = latestPreReleaseVersion;
    }

    public ProjectTemplateSlug Slug { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public IconResource Icon { get; set; }
    public PublishedAndSharedProjectTemplateVersionInfo? LatestVersion { get; set; }
    public PublishedAndSharedProjectTemplateVersionInfo? LatestPreReleaseVersion { get; set; }

    /// <summary>
    /// Checks before building. If latestVersion and latestPreReleaseVersion are both null it throws
    /// ArgumentException; if either or both are set, it returns a new summary with the values
    /// unchanged.
    /// </summary>
    public static PublishedAndSharedProjectTemplateSummary Create(ProjectTemplateSlug slug, string name, string description, IconResource icon, PublishedAndSharedProjectTemplateVersionInfo? latestVersion, PublishedAndSharedProjectTemplateVersionInfo? latestPreReleaseVersion)
    {
        if (latestVersion == null && latestPreReleaseVersion == null)
        {
            throw new ArgumentException("At least one of LatestVersion or LatestPreReleaseVersion must be set.");
        }

        return new(slug, name, description, icon, latestVersion, latestPreReleaseVersion);
    }
}
