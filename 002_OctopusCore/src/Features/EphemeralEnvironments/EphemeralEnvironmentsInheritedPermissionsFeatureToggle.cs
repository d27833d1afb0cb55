/*
 * Feature toggle looked up through the injected source by its fixed slug and on by default,
 * carrying an owning team and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class EphemeralEnvironmentsInheritedPermissionsFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Owner => "Developer Experience Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
    public override string Slug => "ephemeral-environments-inherited-permissions";
    public override bool DefaultValue => true;
}
