/*
 * Builds OpenTelemetry resource attributes from the cloud short id and reef that
 * CloudSerilogProperties reads.
 */
using System.Collections.Generic;
using OpenTelemetry.Resources;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
    public class CloudAttributesResourceDetector : IResourceDetector
    {
        public Resource Detect()
        {
            var attributes = new Dictionary<string, object>();

            var cloudSerilogProperties = CloudSerilogProperties.Read();
            var shortId = cloudSerilogProperties.ShortId;
            // Null or empty values are left out rather than added as empty attributes; if both are
            // absent, the resource has no attributes.
            if (!string.IsNullOrEmpty(shortId))
                attributes.Add("octopus.cloud.short_id", shortId);
            
            var reef = cloudSerilogProperties.Reef;
            if (!string.IsNullOrEmpty(reef))
                attributes.Add("octopus.cloud.reef", reef);

            return new Resource(attributes);
        }
    }
}
