/*
 * Typed identifier for process template shares, built with a ProcessTemplateShare- prefix, plus an
 * extension method that turns a string into one. The constructor is internal, so code outside this
 * assembly creates ids only through the extension.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ProcessTemplateShareId : PrefixedNumericStringTinyType, IIdTinyType
{
    internal ProcessTemplateShareId(string value) : base(value, "ProcessTemplateShare-")
    {
    }
}

public static class ProcessTemplateShareIdExtensionMethods
{
    [return: NotNullIfNotNull("value")]
    public static ProcessTemplateShareId? ToProcessTemplateShareId(this string? value)
    {
        // Null maps to null, as the NotNullIfNotNull attribute promises.
        if (value == null)
        {
            return null;
        }

        return new ProcessTemplateShareId(value);
    }
}
