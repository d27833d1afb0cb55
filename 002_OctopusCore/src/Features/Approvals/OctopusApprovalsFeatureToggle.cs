/*
 * Feature toggle for approvals, identified by the slug below and read through the supplied toggle
 * source. It also declares an owning team and a planned removal point.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Approvals;

public class OctopusApprovalsFeatureToggle : OctopusFeatureToggle
{
    public OctopusApprovalsFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }

    public override string Slug => "octopus-approvals";

    public override string Owner => "Fire and Motion Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
