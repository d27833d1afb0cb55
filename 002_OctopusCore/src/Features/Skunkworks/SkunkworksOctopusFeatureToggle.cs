/*
 * Test toggle on the OctopusFeatureToggle base that reads its state from the injected toggle
 * source. It is identified by the slug below, reports false as its default value and, through
 * Instant.MaxValue, has no removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Skunkworks;

/// <summary>
/// Test OctopusFeatureToggle (PropertyBag based) feature toggle
/// </summary>
public class SkunkworksOctopusFeatureToggle : OctopusFeatureToggle
{
    public SkunkworksOctopusFeatureToggle(IOctopusFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => Instant.MaxValue;
    
    public override string Slug => "skunkworks-octopus-feature-toggle";
    public override bool DefaultValue => false;
}
