/*
 * Identifies a project template by Git ref and slug, written as the ref, '|', then the slug. Parse
 * and TryParse read that form back, and the type converter routes string conversion through Parse.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;

using Octopus.Core.Git;
using Octopus.Core.Persistence;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.ProjectTemplates;

[TypeConverter(typeof(ProjectTemplateIdentifierTypeConverter))]
public record ProjectTemplateIdentifier : IProjectTemplateGitId, IParsable<ProjectTemplateIdentifier>
{
    public const char Separator = '|';

    public ProjectTemplateIdentifier(GitRef gitRef, ProjectTemplateSlug slug)
    {
        GitRef = gitRef;
        Slug = slug;
    }

    public GitRef GitRef { get; }

    public ProjectTemplateSlug Slug { get; }

    public string ToLegacyStringId()
    {
        // The legacy id is the slug alone; the Git ref is dropped.
        return Slug.ToString() ?? throw new ArgumentException("Slug cannot be null or empty");
    }

    public override string ToString()
    {
        return $"{GitRef}{Separator}{Slug}";
    }

    public static ProjectTemplateIdentifier Parse(string s, IFormatProvider? provider)
    {
        // Exactly one separator is required: "main|web" splits into ["main", "web"], while "a|b|c"
        // or a string without '|' throws FormatException. The ref part is decoded by
        // GitRefResolver before conversion.
        var parts = s.Split(Separator);
        if (parts.Length != 2)
        {
            throw new FormatException($"Cannot parse '{s}' to ProjectTemplateIdentifier");
        }

        return new ProjectTemplateIdentifier(
            GitRefResolver.DecodeValue(parts[0]).ToGitRef(),
            parts[1].ToProjectTemplateSlug());
    }

    public static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, [MaybeNullWhen(false)] out ProjectTemplateIdentifier result)
    {
        // Assigned first so the out value is set on every return path, including null input and a
        // failed parse.
        result = new ProjectTemplateIdentifier("none".ToGitRef(), string.Empty.ToProjectTemplateSlug());
        if (s is null)
            return false;

        try
        {
            result = Parse(s, provider);
            return true;
        }
        catch
        {
            return false;
        }
    }

    [JsonIgnore]
    public ProjectTemplateIdentifier ProjectTemplateId => this;
}
