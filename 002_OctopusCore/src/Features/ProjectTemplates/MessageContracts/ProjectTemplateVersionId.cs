/*
 * Typed identifier for project template versions, using the prefix "ProjectTemplateVersion-" on a
 * numeric string tiny type. Callers convert raw strings with ToProjectTemplateVersionId.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

public class ProjectTemplateVersionId : PrefixedNumericStringTinyType, IIdTinyType
{
    /// <summary>
    /// Internal constructor; other assemblies go through the extension method below.
    /// </summary>
    internal ProjectTemplateVersionId(string value) : base(
        value,
        "ProjectTemplateVersion-") { }
}

public static class ProjectTemplateVersionIdExtensionMethods
{
    /// <summary>
    /// Passes null through unchanged and wraps every non-null string.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProjectTemplateVersionId? ToProjectTemplateVersionId(this string? value) =>
        value == null ? null : new ProjectTemplateVersionId(value);
}
