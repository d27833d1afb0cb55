/*
 * Defines an experimental, system-scoped query for project templates at a Git reference. It can be
 * filtered by a partial name and paged by nullable Skip and Take. The response returns
 * ProjectTemplateSummary entries with paging totals, and each summary lists the space and project
 * pairs that use the template. A summary's Id is not stored; it is rebuilt on each read from its
 * GitRef string and Slug.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Git;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
[MessageContract]
public class GetProjectTemplatesRequest(GitUnknownRef gitRef) : IRequest<GetProjectTemplatesRequest, GetProjectTemplatesResponse>, IOptionalPaginationRequest, ISystemScoped
{
    /// <summary>
    /// Passes null! to the primary constructor, so GitRef starts out null, while PartialName, Skip
    /// and Take keep their null defaults.
    /// </summary>
    protected GetProjectTemplatesRequest()
        : this(null!)
    {
    }

    [Required]
    public GitUnknownRef GitRef { get; set; } = gitRef;

    [Optional]
    public string? PartialName { get; set; }

    /// <summary>
    /// A null Skip or Take means the value was not supplied, which fits IOptionalPaginationRequest
    /// rather than the required-int form used for template versions.
    /// </summary>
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
public class GetProjectTemplatesResponse
{
    protected GetProjectTemplatesResponse()
    {
    }

    public GetProjectTemplatesResponse(ProjectTemplateSummary[] projectTemplates, int totalResults, int itemsPerPage, int totalNoOfProjectTemplates)
    {
        ProjectTemplates = projectTemplates;
        TotalResults = totalResults;
        ItemsPerPage = itemsPerPage;
        TotalNoOfProjectTemplates = totalNoOfProjectTemplates;
    }

    [Required]
    public ProjectTemplateSummary[] ProjectTemplates { get; set; }

    /// <summary>
    /// These counts have protected setters, so outside code sets them only through the constructor.
    /// TotalResults and TotalNoOfProjectTemplates arrive as separate arguments and can differ.
    /// </summary>
    [Required]
    public int TotalResults { get; protected set; }

    [Required]
    public int ItemsPerPage { get; protected set; }

    [Required]
    public int TotalNoOfProjectTemplates { get; protected set; }
}

public class ProjectTemplateSummary
{
    public ProjectTemplateSummary(
        string name,
        string gitRef,
        ProjectTemplateSlug slug,
        string description,
        IconResource icon,
        string? version,
        DateTimeOffset? publishedDate,
        ProjectTemplateUsage[] usages)
    {
        Name = name;
        GitRef = gitRef;
        Slug = slug;
        Description = description;
        Icon = icon;
        Version = version;
        PublishedDate = publishedDate;
        Usages = usages;
    }

    /// <summary>
    /// Computed on every access from the current GitRef and Slug, so changing either property
    /// changes the Id. GitRef is held as a string and is converted by ToGitRef first.
    /// </summary>
    public string Id => new ProjectTemplateIdentifier(GitRef.ToGitRef(), Slug).ToString();
    public string Name { get; set; }
    public string GitRef { get; set; }
    public ProjectTemplateSlug Slug { get; set; }
    public string Description { get; set; }
    public IconResource Icon { get; set; }
    public string? Version { get; set; }
    public DateTimeOffset? PublishedDate { get; set; }
    public ProjectTemplateUsage[] Usages { get; set; }
}

public class ProjectTemplateUsage
{
    public ProjectTemplateUsage(
        SpaceResource space,
        ProjectResource project)
    {
        Space = space;
        Project = project;
    }

    public SpaceResource Space { get; set; }
    public ProjectResource Project { get; set; }
}
