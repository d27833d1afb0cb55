/*
 * An instance feature toggle that DefaultWorkerLeaser hands on to WorkerLeaser. Its value comes
 * from the injected toggle source, with a default of on.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace CalvaDor.Orchestration.Workers;

public class RetryWorkerLeasingIfHealthyWorkersExistFeatureToggle : InstanceFeatureToggle
{
    public RetryWorkerLeasingIfHealthyWorkersExistFeatureToggle(
        IInstanceFeatureToggleSource featureToggleSource) : base(featureToggleSource)
    {
    }

    public override string Owner => "Fire and Motion Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    /// <summary>
    /// Applies when the source gives no other value.
    /// </summary>
    public override bool DefaultValue => true;
}
