/*
 * Response holding an array of light list entries for process templates, each with a name, a slug,
 * an optional description and icon, and a pre-release flag. The array is required, and the entry
 * type has no parameterless constructor, so every entry is built through its constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateSummariesBffResponse : IResponse
{
    public GetProcessTemplateSummariesBffResponse(ProcessTemplateListSummaryResource[] processTemplateSummaries)
    {
        ProcessTemplateSummaries = processTemplateSummaries;
    }

    //Needed for serialization and deserialization
    protected GetProcessTemplateSummariesBffResponse()
    {
    }
    [Required]
    public ProcessTemplateListSummaryResource[] ProcessTemplateSummaries { get; set; }
}

/// <summary>
/// Plain mutable entry: nothing checks its values, so a null name or slug is stored unchanged.
/// </summary>
public class ProcessTemplateListSummaryResource
{
        public ProcessTemplateListSummaryResource(string name, string slug, string? description, IconResource? icon, bool isPreReleaseOnly)
        {
            Name = name;
            Slug = slug;
            Description = description;
            Icon = icon;
            IsPreReleaseOnly = isPreReleaseOnly;
        }

        public string Name { get; set; }
        public string Slug { get; set; }
        public string? Description { get; set; }
        public IconResource? Icon { get; set; }
        public bool IsPreReleaseOnly { get; set; }
}
