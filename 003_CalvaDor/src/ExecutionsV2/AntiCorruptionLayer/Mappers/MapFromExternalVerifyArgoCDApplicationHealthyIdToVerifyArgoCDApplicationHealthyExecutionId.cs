/*
 * Rewraps the raw value of an external ArgoCD application-health verification id as a
 * VerifyArgoCDApplicationHealthyExecutionId, so both ids carry the same underlying value.
 */
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExternalVerifyArgoCDApplicationHealthyIdToVerifyArgoCDApplicationHealthyExecutionId
    {
        public static VerifyArgoCDApplicationHealthyExecutionId Map(ExternalVerifyArgoCDApplicationHealthyId id)
        {
            return new VerifyArgoCDApplicationHealthyExecutionId(id.Value);
        }
    }
}
