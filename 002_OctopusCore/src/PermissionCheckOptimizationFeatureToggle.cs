/*
 * Feature toggle set per instance, whose value comes from the injected instance toggle source. It
 * keeps the base default value and carries an owner, a removal deadline and follow-up notes.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core;

public class PermissionCheckOptimizationFeatureToggle(IInstanceFeatureToggleSource config) : InstanceFeatureToggle(config)
{
    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2024);

    public override string FollowUp => @"
This toggle was added for a self-hosted customer having performance issues on some pages. We can't remove it until
the underlying permission query performance problems have been solved; at which point GetUnpaginatedEventsBffRequestHandler
and the other Unpaginated Bff handlers should also be able to be removed. 
";
}
