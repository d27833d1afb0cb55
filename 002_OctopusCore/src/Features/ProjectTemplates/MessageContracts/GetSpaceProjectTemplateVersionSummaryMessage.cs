/*
 * Defines a space-scoped request that names a project by SpaceId and ProjectId and asks for a
 * project template summary. The answer is a SpaceProjectTemplateSummary of name, Git reference,
 * slug, description and icon. Unlike ProjectTemplateSummary, it carries no version, date or usage
 * data.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Git;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class GetSpaceProjectTemplateVersionSummaryRequest(SpaceId spaceId, ProjectId projectId) : IRequest<GetSpaceProjectTemplateVersionSummaryRequest, GetSpaceProjectTemplateVersionSummaryResponse>, ISpaceScoped
{
    /// <summary>
    /// Chains to the primary constructor with null! for both IDs, so they stay null until they are
    /// set.
    /// </summary>
    protected GetSpaceProjectTemplateVersionSummaryRequest()
        : this(null!, null!)
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = spaceId;

    [Required]
    public ProjectId ProjectId { get; set; } = projectId;
}

[MessageContract]
public class GetSpaceProjectTemplateVersionSummaryResponse
{
    public GetSpaceProjectTemplateVersionSummaryResponse(SpaceProjectTemplateSummary projectTemplateSummary)
    {
        ProjectTemplateSummary = projectTemplateSummary;
    }

    protected GetSpaceProjectTemplateVersionSummaryResponse()
    {
    }

    [Required]
    public SpaceProjectTemplateSummary ProjectTemplateSummary { get; set; }
}

public class SpaceProjectTemplateSummary
{
    public SpaceProjectTemplateSummary(
        string name,
        string gitRef,
        ProjectTemplateSlug slug,
        string description,
        IconResource icon)
    {
        Name = name;
        GitRef = gitRef;
        Slug = slug;
        Description = description;
        Icon = icon;
    }

    /// <summary>
    /// Rebuilt on each read from Slug and from GitRef converted by ToGitRef, so the Id always
    /// follows their current values.
    /// </summary>
    public string Id => new ProjectTemplateIdentifier(GitRef.ToGitRef(), Slug).ToString();
    public string Name { get; set; }
    public string GitRef { get; set; }
    public ProjectTemplateSlug Slug { get; set; }
    public string Description { get; set; }
    public IconResource Icon { get; set; }
}
