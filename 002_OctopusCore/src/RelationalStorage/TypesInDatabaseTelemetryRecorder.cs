/*
 * Sends each recorded type name as a types-in-database performance metric, but only while the
 * observability toggle is enabled.
 */
using System.Collections.Generic;
using Octopus.Core.Features.Telemetry.Performance;

namespace Octopus.Core.RelationalStorage
{
    public class TypesInDatabaseTelemetryRecorder : ITypesInDatabaseRecorder
    {
        readonly IPerformanceTelemetry performanceTelemetry;
        readonly TypesInDatabaseObservabilityFeatureToggle featureToggle;

        public TypesInDatabaseTelemetryRecorder(IPerformanceTelemetry performanceTelemetry, TypesInDatabaseObservabilityFeatureToggle featureToggle)
        {
            this.performanceTelemetry = performanceTelemetry;
            this.featureToggle = featureToggle;
        }

        public void Record(string typeInDatabase)
        {
            if (!featureToggle.IsEnabled)
            {
                return;
            }

            // The type name is the only dimension, under the key Type, so recording "Foo" sends
            // types-in-database with Type=Foo.
            var telemetryDimensions = new PerformanceTelemetryDimensions(new Dictionary<string, string> { { "Type", typeInDatabase } });
            performanceTelemetry.Record("types-in-database", telemetryDimensions);
        }
    }
}
