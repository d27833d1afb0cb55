/*
 * Instance-level feature toggle that, when on, makes ExampleEndpointDeprecation allow the
 * deprecated command; it has no removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations;

public class AllowDeprecatedExampleEndpointFeatureToggle : InstanceFeatureToggle
{
    public AllowDeprecatedExampleEndpointFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => Instant.MaxValue;
}
