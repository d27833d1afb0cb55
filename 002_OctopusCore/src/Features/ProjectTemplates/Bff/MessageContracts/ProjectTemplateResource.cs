/*
 * Lists the project templates on a Git ref, with optional name filtering and paging. The handler
 * checks the feature toggle, resolves the ref through the fixed platform hub connection, loads
 * every template on that ref, filters by partial name, maps the matches to summaries sorted by
 * name, and then applies skip and take. The response carries the page, the filtered count, the
 * page size and the count of all templates on the ref. ProjectTemplateSummary and
 * ProjectTemplateResource both derive their Id from their GitRef string and slug.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Git;
using static Octopus.Git.GitRefExtensionMethods;

namespace Octopus.Core.Features.ProjectTemplates.Bff.MessageContracts;

public class GetProjectTemplatesBffRequest : IRequest<GetProjectTemplatesBffRequest, GetProjectTemplatesBffResponse>, IOptionalPaginationRequest
{
    protected GetProjectTemplatesBffRequest() { }

    public GetProjectTemplatesBffRequest(GitUnknownRef gitRef)
    {
        GitRef = gitRef;
    }

    [Required]
    public GitUnknownRef GitRef { get; set; }

    /// <summary>
    /// A null, empty or whitespace value turns filtering off.
    /// </summary>
    [Optional]
    public string? PartialName { get; set; }

    /// <summary>
    /// Skip and Take are nullable; the handler reads them through GetPaginationValues.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}

public class GetProjectTemplatesBffRequestHandler : IHandleRequest<GetProjectTemplatesBffRequest, GetProjectTemplatesBffResponse>
{
    readonly IReadOnlyGitDocumentQuery<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateGitDocumentQuery;
    readonly IGitRefResolver gitReferenceResolver;
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;

    public GetProjectTemplatesBffRequestHandler(
        IReadOnlyGitDocumentQuery<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateGitDocumentQuery,
        IGitRefResolver gitReferenceResolver,
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle)
    {
        this.projectTemplateGitDocumentQuery = projectTemplateGitDocumentQuery;
        this.gitReferenceResolver = gitReferenceResolver;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
    }

    public async Task<GetProjectTemplatesBffResponse> Handle(GetProjectTemplatesBffRequest request, CancellationToken cancellationToken)
    {
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");

        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        // The request's optional Skip and Take are read with 0 and 30 passed as arguments; take is
        // also echoed back as ItemsPerPage.
        var (skip, take) = request.GetPaginationValues(0, 30);

        var gitRef = await gitReferenceResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);
        // A null resolved ref becomes a DomainException before any templates are queried.
        if (gitRef is null)
            throw new DomainException("Cannot get project templates without a Git reference");

        var projectTemplates = await projectTemplateGitDocumentQuery.QueryAsync(platformHubConnectionId, gitRef, cancellationToken);
        var filteredTemplates = FilterTemplates(projectTemplates, request.PartialName);
        // This is the count before filtering: with 10 templates on the ref and 3 names containing
        // "web", TotalResults is 3 and TotalNoOfProjectTemplates is 10.
        var totalHavingMatchingPartialName = projectTemplates.Count;
        var totalResults = filteredTemplates.Count;

        // Paging runs after the sort by name, so skip 30 and take 30 return the 31st to 60th
        // summaries by name.
        var projectTemplatesResults = MapToSummaries(filteredTemplates, gitRef)
            .Skip(skip)
            .Take(take)
            .ToArray();

        return new GetProjectTemplatesBffResponse(projectTemplatesResults, totalResults, take, totalHavingMatchingPartialName);
    }

    /// <summary>
    /// Matching is a case-insensitive substring test on Name; with no filter the input list is
    /// returned as it is, unsorted.
    /// </summary>
    public static IReadOnlyList<ProjectTemplate> FilterTemplates(IReadOnlyList<ProjectTemplate> projectTemplates, string? partialName)
    {
        if (string.IsNullOrWhiteSpace(partialName))
        {
            return projectTemplates;
        }

        return projectTemplates
            .Where(template => template.Name.Contains(partialName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(template => template.Name)
            .ToList();
    }

    /// <summary>
    /// Every summary gets the same canonical ref name; a null icon stays null, and the result is
    /// sorted by Name.
    /// </summary>
    public static IReadOnlyList<ProjectTemplateSummary> MapToSummaries(IReadOnlyList<ProjectTemplate> projectTemplates, CalvaDor.MessageContracts.Git.GitRef gitRef)
    {
        return projectTemplates
            .Select(projectTemplate => new ProjectTemplateSummary(
                projectTemplate.Name,
                gitRef.ToCanonicalName(),
                projectTemplate.Slug,
                projectTemplate.Description,
                projectTemplate.Icon == null ? null : new IconResource(projectTemplate.Icon.Id, projectTemplate.Icon.Color)))
            .OrderBy(summary => summary.Name)
            .ToList();
    }
}

public class GetProjectTemplatesBffResponse : IResponse
{
    /// <summary>
    /// totalResults is the filtered count, while totalNoOfProjectTemplates is the count of all
    /// templates on the ref.
    /// </summary>
    public GetProjectTemplatesBffResponse(ProjectTemplateSummary[] projectTemplates, int totalResults, int itemsPerPage, int totalNoOfProjectTemplates)
    {
        ProjectTemplates = projectTemplates;
        TotalResults = totalResults;
        ItemsPerPage = itemsPerPage;
        TotalNoOfProjectTemplates = totalNoOfProjectTemplates;
    }

    [Required]
    public ProjectTemplateSummary[] ProjectTemplates { get; set; }

    [Required]
    public int TotalResults { get; protected set; }

    [Required]
    public int ItemsPerPage { get; protected set; }

    [Required]
    public int TotalNoOfProjectTemplates { get; protected set; }
}

public class ProjectTemplateSummary
{
    public ProjectTemplateSummary(string name, string gitRef, string slug, string description, IconResource? icon)
    {
        Name = name;
        GitRef = gitRef;
        Slug = slug;
        Description = description;
        Icon = icon;
    }

    /// <summary>
    /// Id is rebuilt on every read by parsing the GitRef string back into a ref and pairing it with
    /// the slug.
    /// </summary>
    public string Id => new ProjectTemplateIdentifier(GitRef.ToGitRef(), new CalvaDor.MessageContracts.Features.Projects.ProjectTemplateSlug(Slug)).ToString();
    public string Name { get; set; }
    public string GitRef { get; set; }
    public string Slug { get; set; }
    public string Description { get; set; }
    public IconResource? Icon { get; set; }
}

public class ProjectTemplateResource
{
    public ProjectTemplateResource(string name, string gitRef, string slug, string description, IconResource? icon)
    {
        Name = name;
        GitRef = gitRef;
        Slug = slug;
        Description = description;
        Icon = icon;
    }

    public string Id => new ProjectTemplateIdentifier(GitRef.ToGitRef(), new CalvaDor.MessageContracts.Features.Projects.ProjectTemplateSlug(Slug)).ToString();
    public string Name { get; set; }
    public string GitRef { get; set; }
    public string Slug { get; set; }
    public string Description { get; set; }
    public IconResource? Icon { get; set; }
    /// <summary>
    /// Steps is not set by the constructor; it starts as an empty list, and the property itself
    /// cannot be replaced.
    /// </summary>
    public IList<DeploymentStepResource> Steps { get; } = new List<DeploymentStepResource>();
}
