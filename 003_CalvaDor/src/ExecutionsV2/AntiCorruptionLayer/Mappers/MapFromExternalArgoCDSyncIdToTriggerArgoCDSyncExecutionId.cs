/*
 * Rewraps the raw value of an external ArgoCD sync id as a TriggerArgoCDSyncExecutionId, keeping
 * the same underlying value.
 */
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExternalArgoCDSyncIdToTriggerArgoCDSyncExecutionId
    {
        public static TriggerArgoCDSyncExecutionId Map(ExternalArgoCDSyncId id)
        {
            return new TriggerArgoCDSyncExecutionId(id.Value);
        }
    }
}
