/*
 * Instance-level feature toggle for disabling portal log ingestion that only declares its owning
 * team and removal deadline.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace CalvaDor.Infrastructure.Logging;

public class DisablePortalLogIngestionFeatureToggle(IInstanceFeatureToggleSource config)
    : InstanceFeatureToggle(config)
{
    public override string Owner => "Frontend Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2024);
}
