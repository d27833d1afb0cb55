using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// Holds the id of a feature toggle as a string, compared without regard to case.
/// </summary>
public class FeatureToggleId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public FeatureToggleId(string value) : base(value)
    {
    }
}

public static class FeatureToggleIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static FeatureToggleId? ToFeatureToggleId(this string? value) => value == null ? null : new FeatureToggleId(value);
}
