/*
 * Declares the "adora-integration" feature toggle. It is off by default, and its removal deadline
 * is computed by FeatureToggleSignificantDates.EndOfQ2 rather than written out as a literal.
 */
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Adora;

public class AdoraIntegrationFeatureToggle : OctopusFeatureToggle
{
    public AdoraIntegrationFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Product Growth Team";
    public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override string Slug => "adora-integration";
    public override bool DefaultValue => false;
}
