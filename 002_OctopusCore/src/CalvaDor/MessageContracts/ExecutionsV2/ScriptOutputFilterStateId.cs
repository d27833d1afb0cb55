using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.ExecutionsV2;

/// <summary>
/// Holds the id of a script output filter state as a string, compared without regard to case.
/// </summary>
public class ScriptOutputFilterStateId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ScriptOutputFilterStateId(string value) : base(value)
    {
    }
}

public static class ScriptOutputFilterStateIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ScriptOutputFilterStateId? ToScriptOutputFilterStateId(this string? value) => value == null ? null : new ScriptOutputFilterStateId(value);
}
