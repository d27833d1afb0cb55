using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds the id of a lifecycle as a string, compared without regard to case.
/// </summary>
public class LifecycleId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public LifecycleId(string value) : base(value)
    {
    }
}

public static class LifecycleIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static LifecycleId? ToLifecycleId(this string? value) => value == null ? null : new LifecycleId(value);
}
