using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Holds a space slug as a string, compared without regard to case.
/// </summary>
public class SpaceSlug : CaseInsensitiveStringTinyType
{
    public SpaceSlug(string value) : base(value)
    {
    }
}

public static class SpaceSlugExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static SpaceSlug? ToSpaceSlug(this string? value) => value == null ? null : new SpaceSlug(value);
}
