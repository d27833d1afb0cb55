using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// Holds the id of a feature toggle client identifier signing key as a string, compared without regard to case.
/// </summary>
public class FeatureToggleClientIdentifierSigningKeyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public FeatureToggleClientIdentifierSigningKeyId(string value) : base(value)
    {
    }
}

public static class FeatureToggleClientIdentifierSigningKeyIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static FeatureToggleClientIdentifierSigningKeyId? ToFeatureToggleClientIdentifierSigningKeyId(this string? value) => value == null ? null : new FeatureToggleClientIdentifierSigningKeyId(value);
}
