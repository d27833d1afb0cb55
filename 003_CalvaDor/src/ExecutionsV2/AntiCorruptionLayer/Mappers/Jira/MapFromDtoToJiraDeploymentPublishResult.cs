/*
 * Turns a Jira deployment publish result DTO back into the integration API result. Each of the
 * five optional DTO fields is unwrapped through `?.Value`, so a field missing from the DTO arrives
 * as null.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;
using CalvaDor.Extensibility.JiraIntegration.API;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers.Jira;

public static class MapFromDtoToJiraDeploymentPublishResult
{
    public static JiraDeploymentPublishResult Map(JiraDeploymentPublishResultDto dto)
    {
        // The arguments are positional, so their order has to match the result constructor.
        return new JiraDeploymentPublishResult(
            dto.Block?.Value,
            dto.Info?.Value,
            dto.Warning?.Value,
            dto.Error?.Value,
            dto.FailureReason?.Value
        );
    }
}
