using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Holds either the id or the name of a space as a string, compared without regard to case.
/// </summary>
public class SpaceIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public SpaceIdOrName(string value) : base(value)
    {
    }
}

public static class SpaceIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static SpaceIdOrName? ToSpaceIdOrName(this string? value) => value == null ? null : new SpaceIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static SpaceIdOrName? ToSpaceIdOrName(this SpaceId? value) => value == null ? null : new SpaceIdOrName(value.Value);
}
