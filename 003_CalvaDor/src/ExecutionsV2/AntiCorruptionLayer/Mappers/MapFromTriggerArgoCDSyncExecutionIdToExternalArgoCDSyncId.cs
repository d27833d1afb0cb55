/*
 * Wraps a trigger ArgoCD sync execution id's `Value` into an `ExternalArgoCDSyncId`.
 */
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromTriggerArgoCDSyncExecutionIdToExternalArgoCDSyncId
{
    public static ExternalArgoCDSyncId Map(TriggerArgoCDSyncExecutionId id)
    {
        return new ExternalArgoCDSyncId(id.Value);
    }
}
