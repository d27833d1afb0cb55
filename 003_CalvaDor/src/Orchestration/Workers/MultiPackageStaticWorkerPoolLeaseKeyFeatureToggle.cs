using Octopus.FeatureToggles;
using NodaTime;

namespace CalvaDor.Orchestration.Workers;

/// <summary>
/// When on, a static worker pool's lease key also names every package the step acquires (ordered
/// by id), so a worker leased for one set of packages is reused only for the same set. Off unless
/// the instance turns it on.
/// </summary>
public class MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle : InstanceFeatureToggle
{
    public MultiPackageStaticWorkerPoolLeaseKeyFeatureToggle(
        IInstanceFeatureToggleSource featureToggleSource) : base(featureToggleSource)
    {
    }

    public override string Owner => "Fire and Motion Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
