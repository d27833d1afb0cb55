/*
 * Splunk audit-stream settings: an endpoint string and an event collector token held as a
 * SensitiveValue.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.AuditStream.MessageContracts
{
    public class SplunkAuditStreamConfigurationResource : IAuditStreamConfigurationResource
    {
        public string? SplunkEndpoint { get; set; }

        public SensitiveValue? SplunkEventCollectorToken { get; set; }
    }
}
