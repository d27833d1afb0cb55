using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.GetAllRunBooksByProjectV1EndpointDeprecation;

/// <summary>
/// By default, the feature toggle will be off. It can be toggled on to re-enable the endpoint.
///
/// See also: GetAllRunbooksByProjectV1EndpointLegacyMode.
/// </summary>
public class GetAllRunbooksByProjectV1EndpointLegacyModeFeatureToggle : InstanceFeatureToggle
{
    public GetAllRunbooksByProjectV1EndpointLegacyModeFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    /// <summary>
    /// Off by default: the old endpoint is disabled unless re-enabled.
    /// </summary>
    public override bool DefaultValue => false;

    public override string Owner => "Productive Engineering Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
}
