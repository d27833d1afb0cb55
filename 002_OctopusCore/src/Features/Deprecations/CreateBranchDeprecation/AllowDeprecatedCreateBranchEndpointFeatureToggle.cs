/*
 * Instance-level toggle, read from IInstanceFeatureToggleSource, that keeps the deprecated
 * create-branch endpoint available. It has no slug, and its FollowUp text records the planned
 * deletion.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.CreateBranchDeprecation;

public class AllowDeprecatedCreateBranchEndpointFeatureToggle : InstanceFeatureToggle
{
    public AllowDeprecatedCreateBranchEndpointFeatureToggle(IInstanceFeatureToggleSource config)
        : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);
    public override string FollowUp => "Hard deletion due in Q1 2025.";
}
