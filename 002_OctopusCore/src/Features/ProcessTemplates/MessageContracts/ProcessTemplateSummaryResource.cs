/*
 * Lightweight listing entry for a process template that holds a version string and an optional
 * published date instead of steps and parameters. HasError is false unless the caller passes true.
 */
using System;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts.Features.Icons;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts;

public class ProcessTemplateSummaryResource(
    string name,
    CalvaDor.MessageContracts.Git.GitRef gitRef,
    string slug,
    string? description,
    IconResource? icon,
    string version,
    DateTimeOffset? publishedDate,
    bool hasError = false
)
{
    /// <summary>
    /// Id is computed on every read from the typed GitRef and Slug, so it stays in step with both
    /// setters.
    /// </summary>
    public string Id => new ProcessTemplateIdentifier(GitRef, Slug).ToString();
    public string Name { get; set; } = name;
    public CalvaDor.MessageContracts.Git.GitRef GitRef { get; set; } = gitRef;
    public string Slug { get; set; } = slug;
    public string? Description { get; set; } = description;
    public IconResource? Icon { get; set; } = icon;
    public string Version { get; set; } = version;
    public DateTimeOffset? PublishedDate { get; set; } = publishedDate;
    public bool HasError { get; set; } = hasError;
}
