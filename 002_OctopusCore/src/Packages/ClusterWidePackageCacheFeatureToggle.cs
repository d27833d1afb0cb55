/*
 * Toggle that is off by default and read only from an environment variable; its follow-up text
 * ties it to the shared package cache, and it carries an owner and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Packages;

public class ClusterWidePackageCacheFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override bool DefaultValue => false;
    public override string Owner => "Executions Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);

    public override string FollowUp =>
        "Once this feature has been proven stable in production and all clusters are using the shared package cache, remove this toggle and make ClusterWidePackageCache the default implementation.";
}
