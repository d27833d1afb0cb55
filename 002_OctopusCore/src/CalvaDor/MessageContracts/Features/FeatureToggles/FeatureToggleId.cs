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
