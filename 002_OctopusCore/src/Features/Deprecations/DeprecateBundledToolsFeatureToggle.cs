/*
 * Instance-level toggle for deprecating bundled tools as a whole. DeprecationsApiService reads its
 * IsEnabled property directly, without awaiting.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations;

public class DeprecateBundledToolsFeatureToggle : InstanceFeatureToggle
{
    public DeprecateBundledToolsFeatureToggle(IInstanceFeatureToggleSource config)
        : base(config)
    {
    }

    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
}
