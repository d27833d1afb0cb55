/*
 * Sumo Logic audit-stream settings, where the endpoint itself is stored as a SensitiveValue.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.AuditStream.MessageContracts
{
    public class SumoLogicAuditStreamConfigurationResource : IAuditStreamConfigurationResource
    {
        public SensitiveValue? SumoLogicEndpoint { get; set; }
    }
}
