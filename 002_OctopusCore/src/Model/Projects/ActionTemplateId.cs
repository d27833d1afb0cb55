/*
 * Typed identifier for action templates whose values use the "ActionTemplates-" prefix, plus a
 * helper that turns a string into one.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects;

public class ActionTemplateId : PrefixedNumericStringTinyType
{
    public ActionTemplateId(string value) : base(value, "ActionTemplates-")
    {

    }
}

public static class ActionTemplateIdExtensionMethods
{
    [return: NotNullIfNotNull("value")]
    public static ActionTemplateId? ToActionTemplateId(this string? value)
    {
        // A null, empty or whitespace-only string gives null; any other string is handed to the
        // ActionTemplateId constructor.
        return string.IsNullOrWhiteSpace(value) ? null! : new ActionTemplateId(value);
    }
}
