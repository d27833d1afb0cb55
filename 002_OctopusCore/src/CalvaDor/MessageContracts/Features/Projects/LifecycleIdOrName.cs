using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds either the id or the name of a lifecycle as a string, compared without regard to case.
/// </summary>
public class LifecycleIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public LifecycleIdOrName(string value) : base(value)
    {
    }
}

public static class LifecycleIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static LifecycleIdOrName? ToLifecycleIdOrName(this string? value) => value == null ? null : new LifecycleIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static LifecycleIdOrName? ToLifecycleIdOrName(this LifecycleId? value) => value == null ? null : new LifecycleIdOrName(value.Value);
}
