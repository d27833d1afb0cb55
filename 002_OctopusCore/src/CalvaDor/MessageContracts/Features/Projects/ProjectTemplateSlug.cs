using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds a project template slug as a string, compared without regard to case.
/// </summary>
public class ProjectTemplateSlug : CaseInsensitiveStringTinyType
{
    public ProjectTemplateSlug(string value) : base(value)
    {
    }
}

public static class ProjectTemplateSlugExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProjectTemplateSlug? ToProjectTemplateSlug(this string? value) => value == null ? null : new ProjectTemplateSlug(value);
}
