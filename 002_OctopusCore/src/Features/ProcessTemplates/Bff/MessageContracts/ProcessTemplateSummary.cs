/*
 * List entry for a process template at a git reference, with a version, an optional publish date
 * and an error flag. Unlike ProcessTemplateResource, it holds a typed GitRef, so Id is built
 * without any conversion from a string.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ProcessTemplateSummary
{
    /// <summary>
    /// hasError defaults to false, so callers may leave it out.
    /// </summary>
    public ProcessTemplateSummary(
        string name,
        GitRef gitRef,
        string slug,
        string? description,
        IconResource? icon,
        string version,
        DateTimeOffset? publishedDate,
        bool hasError = false)
    {
        Name = name;
        GitRef = gitRef;
        Slug = slug;
        Description = description;
        Icon = icon;
        Version = version;
        PublishedDate = publishedDate;
        HasError = hasError;
    }

    /// <summary>
    /// Recomputed on each read from the current GitRef and Slug.
    /// </summary>
    public string Id => new ProcessTemplateIdentifier(GitRef, Slug).ToString();
    public string Name { get; set; }
    public GitRef GitRef { get; set; }
    public string Slug { get; set; }
    public string? Description { get; set; }
    public IconResource? Icon { get; set; }
    public string Version { get; set; }
    public DateTimeOffset? PublishedDate { get; set; }
    public bool HasError { get; set; }
}
