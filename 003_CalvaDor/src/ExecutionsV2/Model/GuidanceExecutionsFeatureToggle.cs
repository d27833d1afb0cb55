/*
 * Feature toggle read through the supplied toggle source, on by default under the slug
 * guidance-executions, with an owner and a removal deadline from the significant-dates helper.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.ExecutionsV2.Model;

public class GuidanceExecutionsFeatureToggle : OctopusFeatureToggle
{
    public GuidanceExecutionsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override bool DefaultValue => true;

    public override string Slug => "guidance-executions";

    public override string Owner => "Executions Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
}
