using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts;

/// <summary>
/// The tiny type for ids of things that represent a process template showing as being shared,
/// this is related but different to the template share preview link that users can share from the process template UI.
/// Example prefix "ProcessTemplateShare-"
/// </summary>
public class ProcessTemplateShareId : PrefixedNumericStringTinyType, IIdTinyType
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly builds ids through
    /// ToProcessTemplateShareId.
    /// </summary>
    internal ProcessTemplateShareId(string value) : base(value, "ProcessTemplateShare-")
    {
    }
}

public static class ProcessTemplateShareIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id and any other string gives an id; the attribute lets callers
    /// skip a null check when the input is known to be non-null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ProcessTemplateShareId? ToProcessTemplateShareId(this string? value)
    {
        return value == null ? null : new ProcessTemplateShareId(value);
    }
}
