/*
 * Declares the instance feature toggle that TypesInDatabaseTelemetryRecorder checks, with its
 * owner and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.RelationalStorage
{
    public class TypesInDatabaseObservabilityFeatureToggle(IInstanceFeatureToggleSource config) : InstanceFeatureToggle(config)
    {
        public override string Owner => "Backend Foundations Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2023);
    }
}
