/*
 * Feature toggle with slug force-sample, defaulting to false. ForceSampleCacheUpdater polls it
 * into the cached flag that ForceSampleSpanProcessor reads.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public class ForceSampleFeatureToggle : OctopusFeatureToggle
{
    public const bool Default = false;

    public ForceSampleFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug => "force-sample";
    public override bool DefaultValue => Default;
}
