/*
 * Instance-level feature toggle for deprecations configuration. Unlike the example endpoint
 * toggle, it has a fixed removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations;

public class DeprecationsConfigurationFeatureToggle : InstanceFeatureToggle
{
    public DeprecationsConfigurationFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
}
