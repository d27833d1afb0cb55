/*
 * Test toggle built on the instance feature toggle base, reading its state from the injected
 * instance toggle source. Using Instant.MaxValue for ToBeRemovedBy gives it no removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Skunkworks;

/// <summary>
/// Test JsonConfiguration based feature toggle
/// </summary>
public class SkunkworksFeatureToggle : InstanceFeatureToggle
{
    public SkunkworksFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => Instant.MaxValue;
}
