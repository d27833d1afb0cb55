/*
 * Typed identifier for process template versions, built with a ProcessTemplateVersion- prefix,
 * plus an extension method that turns a string into one. The constructor is internal, so code
 * outside this assembly creates ids only through the extension.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ProcessTemplateVersionId : PrefixedNumericStringTinyType, IIdTinyType
{
    internal ProcessTemplateVersionId(string value) : base(value, "ProcessTemplateVersion-")
    {
    }
}

public static class ProcessTemplateVersionIdExtensionMethods
{
    [return: NotNullIfNotNull("value")]
    public static ProcessTemplateVersionId? ToProcessTemplateVersionId(this string? value)
    {
        // Null maps to null, as the NotNullIfNotNull attribute promises.
        if (value == null)
        {
            return null;
        }

        return new ProcessTemplateVersionId(value);
    }
}
