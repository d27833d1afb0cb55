using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Holds the id of a space as a string, compared without regard to case.
/// </summary>
public class SpaceId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public SpaceId(string value) : base(value)
    {
    }
}

public static class SpaceIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static SpaceId? ToSpaceId(this string? value) => value == null ? null : new SpaceId(value);
}
