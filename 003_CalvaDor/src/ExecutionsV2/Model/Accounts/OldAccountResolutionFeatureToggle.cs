/*
 * Defines a named feature toggle, backed by the injected toggle source, whose slug, owning team
 * and planned removal instant are fixed overrides.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.ExecutionsV2.Model.Accounts;

public class OldAccountResolutionFeatureToggle : OctopusFeatureToggle
{
    public OldAccountResolutionFeatureToggle(IOctopusFeatureToggleSource source)
        : base(source)
    {
    }

    public override string Slug => "old-account-resolution";
    public override string Owner => "Modelling at Scale Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
}
