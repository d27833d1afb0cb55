/*
 * Declares a feature toggle that is on by default, read through the toggle source handed to the
 * base class and identified by the slug tentacle-sha1-deprecation.
 */
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class TentacleSha1DeprecationFeatureToggle : OctopusFeatureToggle
{
    public TentacleSha1DeprecationFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "tentacle-sha1-deprecation";
    public override bool DefaultValue => true;
    public override string Owner => "Executions Foundations Team";

    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
