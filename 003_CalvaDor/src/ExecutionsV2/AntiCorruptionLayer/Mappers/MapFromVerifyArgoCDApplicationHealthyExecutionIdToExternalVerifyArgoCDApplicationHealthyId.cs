/*
 * Wraps the `Value` of a verify-ArgoCD-application-healthy execution id into its external id type.
 */
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromVerifyArgoCDApplicationHealthyExecutionIdToExternalVerifyArgoCDApplicationHealthyId
{
    public static ExternalVerifyArgoCDApplicationHealthyId Map(VerifyArgoCDApplicationHealthyExecutionId id)
    {
        return new ExternalVerifyArgoCDApplicationHealthyId(id.Value);
    }
}
