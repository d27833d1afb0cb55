/*
 * Defines a case-insensitive string identifier for action template parameters. It also adds a
 * string extension that wraps a raw string in that identifier and passes null through unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

public class ActionTemplateParameterId(string value)
    : CaseInsensitiveStringTinyType(value), IIdTinyType
{
}

public static class ActionTemplateParameterIdExtensionMethods
{
    /// <summary>
    /// This attribute tells nullable analysis that a non-null input always yields a non-null
    /// result.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ActionTemplateParameterId? ToActionTemplateParameterId(this string? value)
    {
        return value == null
            ? default
            : new ActionTemplateParameterId(value);
    }
}
