/*
 * Feature toggle read through the injected IOctopusFeatureToggleSource under the slug
 * package-acquisition-frozen-methods. It does not override DefaultValue, so it keeps the base
 * class default.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2;

/// <summary>
///     Feature toggle to limit certain package acquisition methods.
/// </summary>
public class PackageAcquisitionFrozenMethodsFeatureToggle : OctopusFeatureToggle
{
    public PackageAcquisitionFrozenMethodsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Server at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override string Slug => "package-acquisition-frozen-methods";
}
