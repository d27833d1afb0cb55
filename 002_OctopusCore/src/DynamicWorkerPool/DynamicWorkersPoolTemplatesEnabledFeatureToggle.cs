/*
 * An instance-level feature toggle that the worker pool configuration store reads as
 * IsPoolTemplatesEnabled. It declares its owner and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.DynamicWorkerPool
{
    public class DynamicWorkersPoolTemplatesEnabledFeatureToggle : InstanceFeatureToggle
    {
        public DynamicWorkersPoolTemplatesEnabledFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Cloud Platform Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2024);
    }
}
