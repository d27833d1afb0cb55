using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations;

/// <summary>
/// An example feature toggle that allows us to signal whether that specific endpoint
/// should work in legacy mode pre its removal.
///
/// By default, the feature toggle will be off. It can be toggled on to re-enable the endpoint.
///
/// See also: ExampleEndpointLegacyMode.
/// </summary>
public class ExampleEndpointLegacyModeFeatureToggle : InstanceFeatureToggle
{
    /// <summary>
    /// No DefaultValue override, so the endpoint stays disabled unless the instance switch is
    /// turned on.
    /// </summary>
    public ExampleEndpointLegacyModeFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Productive Engineering Team";
    /// <summary>
    /// ToBeRemovedBy is Instant.MaxValue, so this example toggle never reaches a removal date.
    /// </summary>
    public override Instant ToBeRemovedBy => Instant.MaxValue;
}
