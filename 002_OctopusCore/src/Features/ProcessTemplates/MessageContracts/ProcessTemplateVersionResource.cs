/*
 * Defines the id type for process template versions and the resource that describes one published
 * version. The id is a prefixed numeric string tiny type with an internal constructor, so code
 * outside this assembly creates one through the string extension method. The resource's full
 * constructor chains to its parameterless one, which creates the step and parameter lists, before
 * setting every scalar property, so both paths leave the collections non-null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts;

/// <summary>
/// The tiny type for ids of things that represent a process template being shared,
/// this is different to the template share preview links that users can share from the sharing tab on the process template UI.
/// Example prefix "ProcessTemplateVersion-"
/// </summary>
public class ProcessTemplateVersionId : PrefixedNumericStringTinyType, IIdTinyType
{
    internal ProcessTemplateVersionId(string value) : base(value, "ProcessTemplateVersion-")
    {
    }
}

public static class ProcessTemplateVersionIdExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static ProcessTemplateVersionId? ToProcessTemplateVersionId(this string? value)
    {
        // A null string gives a null id and any other string gives an id, matching the
        // NotNullIfNotNull contract declared above.
        return value == null ? null : new ProcessTemplateVersionId(value);
    }
}

[MessageContract]
public class ProcessTemplateVersionResource
{
    /// <summary>
    /// The this() call runs first, so Steps and Parameters already exist when the mapper calls
    /// ReplaceAll on them.
    /// </summary>
    public ProcessTemplateVersionResource(
        ProcessTemplateVersionId id,
        string name,
        string slug,
        string description,
        string gitRef,
        GitCommit gitCommit,
        string version,
        IconResource? icon,
        DateTimeOffset publishedDate,
        bool isPreRelease
    ) : this()
    {
        Id = id;
        Name = name;
        Slug = slug;
        Description = description;
        GitRef = gitRef;
        GitCommit = gitCommit;
        Version = version;
        Icon = icon;
        PublishedDate = publishedDate;
        IsPreRelease = isPreRelease;
    }

    public ProcessTemplateVersionResource()
    {
        Steps = new List<DeploymentStepResource>();
        Parameters = new List<ProcessTemplateParameterResource>();
    }

    [Required]
    public ProcessTemplateVersionId Id { get; set; }

    [Required]
    public string Name { get; set; }

    [Required]
    public string Slug { get; set; }

    [Optional]
    public string Description
    {
        get;
        set;
    }

    [Required]
    public string GitRef { get; set; }

    [Required]
    public GitCommit GitCommit
    {
        get;
        set;
    }

    [Required]
    public string Version { get; set; }

    /// <summary>
    /// Required only rejects a null list, so an empty step or parameter list still passes
    /// validation.
    /// </summary>
    [Required]
    public IList<DeploymentStepResource> Steps { get; set; }

    [Required]
    public IList<ProcessTemplateParameterResource> Parameters { get; set; }

    [Optional]
    public IconResource? Icon { get; set; }

    [Required]
    public DateTimeOffset PublishedDate { get; set; }

    [Required]
    public bool IsPreRelease { get; set; }
}
