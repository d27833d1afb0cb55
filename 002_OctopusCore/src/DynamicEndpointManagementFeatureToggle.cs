/*
 * Defines a feature toggle identified by its slug, whose state is read from the injected source
 * and which carries an owner and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core;

public class DynamicEndpointManagementFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Slug => "dynamic-endpoint-management";
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2026);
}
