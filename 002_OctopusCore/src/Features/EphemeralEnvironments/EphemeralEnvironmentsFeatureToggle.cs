/*
 * Feature toggle for ephemeral environments, read by the slug ephemeral-environments, with
 * DefaultValue set to true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class EphemeralEnvironmentsFeatureToggle : OctopusFeatureToggle
{
    public EphemeralEnvironmentsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }
    
    public override bool DefaultValue => true;

    public override string Owner => "Developer Experience Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

    public override string Slug => "ephemeral-environments";
}
