/*
 * Feature toggle read from the injected source under its fixed slug and enabled by default, with
 * an owning team and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class EphemeralEnvironmentsConfigWizardFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Owner => "Developer Experience Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
    public override string Slug => "ephemeral-environments-config-wizard";
    public override bool DefaultValue => true;
}
