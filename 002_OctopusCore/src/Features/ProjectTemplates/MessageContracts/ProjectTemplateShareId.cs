/*
 * Typed identifier for project template shares, built on a prefixed numeric string with the prefix
 * "ProjectTemplateShare-". An extension method turns raw strings into it.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

public class ProjectTemplateShareId : PrefixedNumericStringTinyType, IIdTinyType
{
    /// <summary>
    /// Internal, so code outside this assembly creates instances through ToProjectTemplateShareId.
    /// </summary>
    internal ProjectTemplateShareId(string value) : base(value, "ProjectTemplateShare-") { }
}

public static class ProjectTemplateShareIdExtensionMethods
{
    /// <summary>
    /// A null string yields null, and any other string is wrapped.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProjectTemplateShareId? ToProjectTemplateShareId(this string? value) => value == null ? null : new ProjectTemplateShareId(value);
}
