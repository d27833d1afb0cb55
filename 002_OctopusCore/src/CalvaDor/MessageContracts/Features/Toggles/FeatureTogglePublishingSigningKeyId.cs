using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Toggles;

/// <summary>
/// Holds the id of a feature toggle publishing signing key as a string, compared without regard to case.
/// </summary>
public class FeatureTogglePublishingSigningKeyId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public FeatureTogglePublishingSigningKeyId(string value) : base(value)
    {
    }
}

public static class FeatureTogglePublishingSigningKeyIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static FeatureTogglePublishingSigningKeyId? ToFeatureTogglePublishingSigningKeyId(this string? value) => value == null ? null : new FeatureTogglePublishingSigningKeyId(value);
}
