/*
 * Feature toggle keyed by the "new-process-ui" slug that overrides DefaultValue to true; its
 * current value is looked up through the toggle source passed to the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Frontend;

public class NewProcessUiFeatureToggle : OctopusFeatureToggle
{
    public NewProcessUiFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Frontend Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);

    public override string Slug => "new-process-ui";

    public override bool DefaultValue => true;
}
